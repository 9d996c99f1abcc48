// Stand-in for the CAD host's API (Autodesk.AutoCAD.Internal, AcPpLib,
// AeccApplicationServices.ApplicationServices.Core, Autodesk.Civil.AeccUiMgd, Autodesk.Civil.Internal),
// written from the plug-in's callers.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Internal
{
    /// <summary>The host's colour theme.</summary>
    public enum ColorThemeEnum
    {
        Dark = 0,
        Light = 1,
    }
}

namespace AcPpLib
{
    /// <summary>
    /// A handle on the host's Properties palette. Every instance sees the one palette, so the
    /// visibility is shared.
    /// </summary>
    public partial class AcPpPaletteSet
    {
        private static bool visibility;

        public bool Visibility
        {
            get { return visibility; }
            set { visibility = value; }
        }
    }
}

namespace AeccApplicationServices.ApplicationServices.Core
{
    public static partial class Win32API
    {
        /// <summary>The first window message number free for applications.</summary>
        public const uint WM_USER = 0x0400;
    }
}

namespace Autodesk.Civil.AeccUiMgd
{
    /// <summary>A ribbon button asks to switch one of the plug-in's states.</summary>
    public partial class GOStatusChangeRequestedEventArgs : EventArgs
    {
        // stand-in helper
        public GOStatusChangeRequestedEventArgs(string propertyName, bool newValue)
        {
            PropertyName = propertyName;
            NewValue = newValue;
        }

        public string PropertyName { get; }

        public bool NewValue { get; }
    }

    /// <summary>
    /// The state of the host's ribbon buttons of the plug-in. The plug-in reports its state with the
    /// Update methods; a button click raises StatusChangeRequested with the state's name.
    /// </summary>
    public partial class GradingOptimizationRibbonStatus
    {
        public static GradingOptimizationRibbonStatus CurrentData { get; } = new GradingOptimizationRibbonStatus();

        public event EventHandler<GOStatusChangeRequestedEventArgs> StatusChangeRequested;

        // stand-in helper
        public bool IsGOObjectBrowserActive { get; private set; }

        // stand-in helper
        public bool IsGOToolPaletteActive { get; private set; }

        // stand-in helper
        public bool IsGOPalettesVisible { get; private set; }

        // stand-in helper
        public bool IsGOHelpCenterActive { get; private set; }

        public void UpdateObjectBrowserStatus(bool v)
        {
            IsGOObjectBrowserActive = v;
        }

        public void UpdateToolPaletteStatus(bool v)
        {
            IsGOToolPaletteActive = v;
        }

        public void UpdatePalettesVisibleStatus(bool v)
        {
            IsGOPalettesVisible = v;
        }

        public void UpdateHelpCenterStatus(bool v)
        {
            IsGOHelpCenterActive = v;
        }

        /// <summary>
        /// The user clicks the ribbon button of a state (IsGOObjectBrowserActive,
        /// IsGOToolPaletteActive, IsGOPalettesVisible, IsGOHelpCenterActive). stand-in helper
        /// </summary>
        public void RequestStatusChange(string propertyName, bool newValue)
        {
            StatusChangeRequested?.Invoke(this, new GOStatusChangeRequestedEventArgs(propertyName, newValue));
        }
    }
}

namespace Autodesk.Civil.Internal
{
    /// <summary>
    /// A usage-analytics event: a name with attributes, recorded when reached. The stand-in sends
    /// nothing.
    /// </summary>
    public partial class AdpWaypoint
    {
        public AdpWaypoint(string name)
        {
            Name = name;
            Attributes = new Dictionary<string, object>();
        }

        // stand-in helper
        public string Name { get; }

        /// <summary>The attributes by name, the last value given wins. stand-in helper</summary>
        public Dictionary<string, object> Attributes { get; }

        public void addAttribute(string name, string value, bool flag)
        {
            Attributes[name] = value;
        }

        public void addAttribute(string name, int value)
        {
            Attributes[name] = value;
        }

        public void addAttribute(string name, bool value)
        {
            Attributes[name] = value;
        }

        public void reached()
        {
        }
    }
}
