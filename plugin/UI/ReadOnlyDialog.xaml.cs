/*
 * Shows a modal notice window owned by the host application's main window; its single button
 * closes it, and dragging the panel with the left mouse button moves it. The caller gets no result
 * and only waits until it is dismissed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Autodesk.Civil.Brirono.UI
{
    /// <summary>
    /// Interaction logic for ReadOnlyDialog.xaml
    /// </summary>
    public partial class ReadOnlyDialog : Window
    {
        public ReadOnlyDialog()
        {
            InitializeComponent();
        }

        public static void ShowReadOnlyDialog()
        {
            ReadOnlyDialog dialog = new ReadOnlyDialog();
            IntPtr ownerHwnd = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
            WindowInteropHelper helper = new WindowInteropHelper(dialog);
            helper.Owner = ownerHwnd;

            // Blocks until the window closes; the returned result is ignored.
            dialog.ShowDialog();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void StackPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be down, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

    }
}
