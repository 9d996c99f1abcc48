/*
 * Shows a modal window owned by the host application's main window and reports which way the user
 * left it. The optimize-surface button returns true from ShowNoGradingObjectDialog; the close
 * button or the add-grading-objects button returns false, and the latter also opens the help
 * center and property palette. Each button click first publishes a waypoint carrying that button's
 * name. Clicked hyperlinks open in the default browser after their URL is rewritten for the
 * current language and, when an environment variable asks for it, a staging host. DontShowDialog
 * reads a per-user integer setting under the key held in DontShowNoGradingObjectDialogKey.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.Civil.Brirono.Command;
using Autodesk.Civil.Internal;
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Navigation;
using System.Windows.Input;
using System.Diagnostics;

namespace Autodesk.Civil.Brirono.UI
{
    /// <summary>
    /// Interaction logic for NoGradingObjectDialog.xaml
    /// </summary>
    public partial class NoGradingObjectDialog : Window
    {
        public static readonly String DontShowNoGradingObjectDialogKey = "DontShowNoGradingObjectDialog";

        public NoGradingObjectDialog()
        {
            InitializeComponent();
        }

        public static bool ShowNoGradingObjectDialog()
        {
            NoGradingObjectDialog dialog = new NoGradingObjectDialog();
            IntPtr ownerHwnd = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
            WindowInteropHelper helper = new WindowInteropHelper(dialog);
            // Setting the owner to the native main window handle ties this WPF window to the host
            // window, so it stays above it while modal.
            helper.Owner = ownerHwnd;

            // ShowDialog returns a nullable bool, and a null result becomes false, so only a
            // DialogResult of true yields true.
            return dialog.ShowDialog() ?? false;
        }

        #region Handle navigate event
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Get the URL that was clicked
            string url = e.Uri.AbsoluteUri;

            string languageName = HelpSource.LanguageName;
            // Every occurrence of "ENU" in the URL is replaced, not only a path segment.
            url = url.Replace("ENU", languageName);

            // Check if STAGING environment variable is set to "true"
            string useStaging = Environment.GetEnvironmentVariable("STAGING");
            // Only the exact lowercase string "true" switches hosts; "True" or "1" leaves the URL
            // unchanged.
            if (useStaging != null && useStaging == "true")
            {
                // Switch to the staging help host
                url = url.Replace("help.vendor.example", "help-staging.vendor.example");
            }

            // Open the specified URL to the default browser             
            System.Diagnostics.Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            // Marking the event handled stops WPF from also trying to navigate to the URL itself.
            e.Handled = true;
        }
        #endregion Handle navigate event

        private void Close_Button_Click(object sender, RoutedEventArgs e)
        {
            AddAdpLog("Close");
            this.Close();
        }

        private void Optimize_Surface_Button_Click(object sender, RoutedEventArgs e)
        {
            AddAdpLog("OptimizeSurface");
            // Assigning DialogResult on a modal window closes it, so no explicit Close call is
            // needed.
            this.DialogResult = true;
        }

        private void Add_Grading_Objects_Button_Click(object sender, RoutedEventArgs e)
        {
            AddAdpLog("AddGradingObjects");
            // Setting DialogResult closes the dialog first, so the two panels open with the dialog
            // already dismissed.
            this.DialogResult = false;
            BrironoCommand.ShowHelpCenter();
            BrironoCommand.ShowPropertyPalette();
        }

        public static bool DontShowDialog()
        {
            // A stored zero or a missing value, which defaults to 0, means the dialog should be
            // shown.
            return GfRegistry.GetUserIntValue(DontShowNoGradingObjectDialogKey, 0) != 0;
        }

        private void StackPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is pressed, so other buttons are
            // ignored.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private static void AddAdpLog(string buttonName)
        {
            // create an ADP waypoint
            AdpWaypoint waypoint = new AdpWaypoint("CIV3D.GFNoGradingObjectDialog");

            // add the attribute value
            waypoint.addAttribute("ClickButtonName", buttonName, false);

            // publish the event
            waypoint.reached();
        }

    }
}
