/*
 * Keeps the visibility of three palette windows and a shared ribbon status object in step, in both
 * directions. Ribbon requests arrive through StatusChangeRequested and are applied by setting the
 * matching visibility property. Window-side changes arrive as VisibilityChanged events, or are
 * caught by a one-second timer that compares live visibility with the last-seen copies. Each
 * detected change is written to the ribbon status, and overall visibility (object browser or tool
 * palette) is rechecked after either of those two changes. Initialize must run before any of this
 * works, and Uninitialize detaches everything in reverse order.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.AeccUiMgd;
using Autodesk.Civil.Brirono.Data;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace Autodesk.Civil.Brirono.UI
{
    /// <summary>
    /// Callers reach the shared instance through the static State property, whose visibility
    /// properties read and drive the live windows directly.
    /// </summary>
    class RibbonButtonState : INotifyPropertyChanged
    {
        /// <summary>
        /// Visibility seen at the last sync or reported change; the timer and the setters compare
        /// live values against these to decide whether a change still has to be reported.
        /// </summary>
        private bool   lastObjectBrowserVisible;
        private bool   lastToolPaletteVisible;
        private bool   lastOverallVisibility;
        private bool   lastHelpCenterUIVisible;
        private Timer  timer;

        #region SINGLETON IMPLEMENTATION

        public RibbonButtonState()
        {            
        }

        // make the static instance variable for this class
        static public RibbonButtonState State { get; } = new RibbonButtonState();

        #endregion

        #region INITIALIZATION
        
        public void Initialize()
        {
            ObjectBrowser.Instance().VisibilityChanged += new EventHandler(OnObjectBrowserVisibilityChange);
            OptToolPalette.VisibilityChanged += new EventHandler(OnToolPaletteVisibilityChange);
            HelpCenterUI.Instance().VisibilityChanged += new EventHandler(OnHelpCenterUIVisibilityChange);
            GradingOptimizationRibbonStatus.CurrentData.StatusChangeRequested += OnRibbonStatusChangeRequested;

            // Seeds the ribbon status and the last-seen fields before the timer starts, so the
            // first tick reports only changes made after this point.
            SyncRibbonStatusFromPlugin();
            timer = new Timer();
            timer.Tick += OnTimer;
            // The interval is in milliseconds, so polling runs once per second.
            timer.Interval = 1000;
            timer.Enabled = true;
            timer.Start();
        }

        public void Uninitialize()
        {
            // Stopping the timer first ends polling before the handlers it calls are detached.
            timer.Stop();
            timer.Dispose();
            GradingOptimizationRibbonStatus.CurrentData.StatusChangeRequested -= OnRibbonStatusChangeRequested;
            HelpCenterUI.Instance().VisibilityChanged -= new EventHandler(OnHelpCenterUIVisibilityChange);
            OptToolPalette.VisibilityChanged -= new EventHandler(OnToolPaletteVisibilityChange);
            ObjectBrowser.Instance().VisibilityChanged -= new EventHandler(OnObjectBrowserVisibilityChange);
        }

        private void SyncRibbonStatusFromPlugin()
        {
            var status = GradingOptimizationRibbonStatus.CurrentData;
            status.UpdateObjectBrowserStatus(ObjectBrowserVisible);
            status.UpdateToolPaletteStatus(ToolPaletteVisible);
            status.UpdatePalettesVisibleStatus(OverallVisibility);
            status.UpdateHelpCenterStatus(HelpCenterUIVisible);

            lastObjectBrowserVisible = ObjectBrowserVisible;
            lastToolPaletteVisible = ToolPaletteVisible;
            lastOverallVisibility = OverallVisibility;
            lastHelpCenterUIVisible = HelpCenterUIVisible;
        }

        /// <summary>
        /// Property names that match no case are ignored. Each matched name goes through its
        /// setter, which shows or hides the window and reports back to the status object if the
        /// result differs from the last-seen value.
        /// </summary>
        private void OnRibbonStatusChangeRequested(object sender, GOStatusChangeRequestedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "IsGOObjectBrowserActive":
                    ObjectBrowserVisible = e.NewValue;
                    break;
                case "IsGOToolPaletteActive":
                    ToolPaletteVisible = e.NewValue;
                    break;
                case "IsGOPalettesVisible":
                    OverallVisibility = e.NewValue;
                    break;
                case "IsGOHelpCenterActive":
                    HelpCenterUIVisible = e.NewValue;
                    break;
            }
        }

        /// <summary>
        /// Polling catches changes for which no VisibilityChanged event arrived. The handlers are
        /// passed null sender and args, which they never read.
        /// </summary>
        private void OnTimer(Object sender, EventArgs args)
        {
            // Make sure paletteset visibility remains synchronized.
            if (lastObjectBrowserVisible != ObjectBrowserVisible)
                OnObjectBrowserVisibilityChange(null, null);
            if (lastToolPaletteVisible != ToolPaletteVisible)
                OnToolPaletteVisibilityChange(null, null);
            if (lastHelpCenterUIVisible != HelpCenterUIVisible)
                OnHelpCenterUIVisibilityChange(null, null);

            // CheckOverallVisibilityChange is not called in the OnObjectBrowserVisibilityChange/OnToolPaletteVisibilityChange event handlers below because they are not raised when an individual palette is closed/opened via the context menu.
            CheckOverallVisibilityChange();
        }

        // this method is used only when default values need to be set, which must be after the initialization phase, i.e. outside from the constructor
        public void FireOverallVisibilityChanged()
        {
            // Update the command flag status
            GradingOptimizationRibbonStatus.CurrentData.UpdatePalettesVisibleStatus(OverallVisibility);
        }

        private void CheckOverallVisibilityChange()
        {
            // Example: browser shown and tool palette hidden gives true. Hiding the browser makes
            // it false, which differs from the stored true, so the field is updated and the status
            // is notified once.
            if (lastOverallVisibility != OverallVisibility)
            {
                lastOverallVisibility = OverallVisibility;
                FireOverallVisibilityChanged();
            }
        }
        #endregion

        #region BUTTON STATES
        public bool ObjectBrowserVisible
        {
            get
            {
                // A null instance is read as hidden.
                ObjectBrowser objectBrowser = ObjectBrowser.Instance();

                if (objectBrowser != null)
                    return objectBrowser.Visible;

                return false;
            }

            set
            {
                ObjectBrowser objectBrowser = ObjectBrowser.Instance();

                // With no instance the set is dropped and nothing is reported.
                if (objectBrowser != null)
                {
                    objectBrowser.Visible = value;
                    // This compares against the last-reported value rather than the previous
                    // Visible. Setting a value already reported therefore sends no notice.
                    if (value != lastObjectBrowserVisible)
                        OnObjectBrowserVisibilityChange(null, null);
                }
            }
        }

        public bool ToolPaletteVisible
        {
            get
            {
                return OptToolPalette.Visible;
            }
            set
            {
                // Unlike the other two windows, the tool palette is driven through static Show and
                // Hide calls rather than a Visible setter.
                if (value)
                    OptToolPalette.Show();
                else
                    OptToolPalette.Hide();

                if (value != lastToolPaletteVisible)
                    OnToolPaletteVisibilityChange(null, null);
            }
        }

        public bool OverallVisibility
        {
            get
            {
                // The help center is left out, so it never affects overall visibility.
                return ObjectBrowserVisible || ToolPaletteVisible;
            }
            set
            {
                // Both palettes receive the same value only when the overall state flips. Example:
                // with the browser shown and the tool palette hidden, setting true finds overall
                // already true and changes nothing, so the tool palette stays hidden.
                if (value != OverallVisibility)
                {
                    ObjectBrowserVisible = value;
                    ToolPaletteVisible = value;
                }
            }
        }

        public bool HelpCenterUIVisible
        {
            get
            {
                // As with the object browser, a null instance counts as hidden, and the setter
                // then does nothing.
                HelpCenterUI helpCenterUI = HelpCenterUI.Instance();

                if (helpCenterUI != null)
                    return helpCenterUI.Visible;

                return false;
            }

            set
            {
                HelpCenterUI helpCenterUI = HelpCenterUI.Instance();

                if (helpCenterUI != null)
                {
                    helpCenterUI.Visible = value;
                    if (value != lastHelpCenterUIVisible)
                        OnHelpCenterUIVisibilityChange(null, null);
                }
            }
        }

        public bool UIEnabled
        {
            get
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

                // False when no document is active or when the active document reports an
                // incompatible version.
                return (doc != null) && (!doc.IsIncompatibleGoVersion());
            }
        }

        /// <summary>
        /// Nothing in this class calls this; callers raise it so that bindings on UIEnabled read
        /// the property again.
        /// </summary>
        public void FireUIEnabledChanged()
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("UIEnabled"));
        }
        #endregion

        #region PALETTESET LOCAL VISIBILITY HANDLERS
        public event PropertyChangedEventHandler PropertyChanged; // implements INotifyPropertyChanged

        public void FireObjectBrowserVisibilityChanged()
        {
            // Update the command flag status
            GradingOptimizationRibbonStatus.CurrentData.UpdateObjectBrowserStatus(ObjectBrowserVisible);

            // Possibly fire overall visibility changed event
            CheckOverallVisibilityChange();
        }

        public void FireToolPaletteVisibilityChanged()
        {
            // Update the command flag status
            GradingOptimizationRibbonStatus.CurrentData.UpdateToolPaletteStatus(ToolPaletteVisible);

            // Possibly fire overall visibility changed event
            CheckOverallVisibilityChange();
        }

        /// <summary>
        /// No overall check here, because the help center is not part of overall visibility.
        /// </summary>
        public void FireHelpCenterUIVisibilityChanged()
        {
            // Update the command flag status
            GradingOptimizationRibbonStatus.CurrentData.UpdateHelpCenterStatus(HelpCenterUIVisible);
        }

        private void OnObjectBrowserVisibilityChange(System.Object sender, EventArgs args)
        {
            // Recording the new value before notifying keeps the next timer tick from reporting
            // the same change again.
            lastObjectBrowserVisible = ObjectBrowserVisible;
            FireObjectBrowserVisibilityChanged();
        }

        private void OnToolPaletteVisibilityChange(System.Object sender, EventArgs args)
        {
            // Both the setter and the timer route through here, so the last-seen field and the
            // ribbon status are updated together.
            lastToolPaletteVisible = ToolPaletteVisible;
            FireToolPaletteVisibilityChanged();
        }

        private void OnHelpCenterUIVisibilityChange(System.Object sender, EventArgs args)
        {
            lastHelpCenterUIVisible = HelpCenterUIVisible;
            FireHelpCenterUIVisibilityChanged();
        }
        #endregion
    }
}
