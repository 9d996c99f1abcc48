#region Namespaces Directives
using Autodesk.AutoCAD.Internal;
using System;
using System.ComponentModel;
using System.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

#endregion Namespaces Directives

namespace Autodesk.Civil.Brirono
{
    /// <summary>
    /// The host's colour theme (COLORTHEME), which picks the dark or light images; raises
    /// PropertyChanged when the theme changes so that the images are read again.
    /// </summary>
    public class ObservableThemedResourceImageSource : INotifyPropertyChanged
    {
        public static ObservableThemedResourceImageSource Instance { get; } = new ObservableThemedResourceImageSource();

        private ObservableThemedResourceImageSource()
        {
            Application.SystemVariableChanged += (sender, e) =>
            {
                if (e.Name.Equals("COLORTHEME", StringComparison.OrdinalIgnoreCase))
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentTheme)));
                }
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ColorThemeEnum CurrentTheme =>
            Convert.ToInt32(Application.GetSystemVariable("COLORTHEME")) == (int)ColorThemeEnum.Light ? ColorThemeEnum.Light : ColorThemeEnum.Dark;
    }
}
