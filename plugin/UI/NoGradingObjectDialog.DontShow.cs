using System.Windows;
using System.Windows.Controls;

namespace Autodesk.Civil.Brirono.UI
{
    public partial class NoGradingObjectDialog
    {
        /// <summary>
        /// Keeps the "don't show again" choice where DontShowDialog reads it.
        /// </summary>
        private void DontShowAgain_Click(object sender, RoutedEventArgs e)
        {
            GfRegistry.SetUserValue(DontShowNoGradingObjectDialogKey, (sender as CheckBox)?.IsChecked == true ? 1 : 0);
        }
    }
}
