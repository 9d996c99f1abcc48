/*
 * Lets a view close its window by setting the attached Close property to true. When Close changes
 * to true, OnClose finds the sender's window and closes it. That window is the sender itself if it
 * is a Window, otherwise its containing window. Setting false, or setting a value that does not
 * change, does nothing.
 */
using System.Windows;

namespace Autodesk.Civil.Brirono.UI
{
	// Behavior helpers to automate the close functionality of the NoCollectionEntitlementDialog.
	public static class NoCollectionEntitlementDialogBehaviors
	{
		public static readonly DependencyProperty CloseProperty = DependencyProperty.RegisterAttached(
			"Close",
			typeof( bool ),
			typeof( NoCollectionEntitlementDialogBehaviors ),
			new UIPropertyMetadata( false, OnClose ) );

		public static void SetClose( DependencyObject target, bool value )
		{
			target.SetValue( CloseProperty, value );
		}

		public static bool GetClose( DependencyObject target )
		{
			return (bool)target.GetValue( CloseProperty );
		}

		private static void OnClose( DependencyObject sender, DependencyPropertyChangedEventArgs e )
		{
			if( ( e.NewValue as bool? ) == true )
			{
				var window = GetWindow( sender );

				window?.Close();
			}
		}

		private static Window GetWindow( DependencyObject sender )
		{
			Window window = null;

			if( sender is Window asWindow )
				window = asWindow;

			// Window.GetWindow returns null when the element is not in a window, and OnClose then
			// does nothing.
			return window ?? Window.GetWindow( sender );
		}
	}
}
