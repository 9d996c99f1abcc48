/*
 * Builds the plug-in's ribbon panel of five command buttons and attaches it to a tab.
 * AddBrironoButtons creates the panel through CreateBrironoPanel only when the tab lacks it, and
 * it applies the profile's hidden setting only while the shared workspaceProcessed flag is unset.
 * CreateButton gives each button a RibbonCommandHandler that holds a function rather than a fixed
 * command name. Because the function runs at click time, the toggle buttons choose their show or
 * hide command from the current RibbonButtonState. A failure while loading a button's image is
 * logged, and the panel is still built.
 */
using Autodesk.Civil.Brirono.UI;
using Autodesk.Windows;
using System;
using System.Windows.Input;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.Civil.Brirono
{
    public static partial class GfRibbon
    {
        /// <summary>
        /// Adds the plug-in's panel to the tab, once; the workspace may hide it.
        /// </summary>
        private static void AddBrironoButtons(RibbonTab tab)
        {
            // Looking the panel up by id first means repeated calls never add a second copy of the
            // panel to the same tab.
            RibbonPanel panel = tab.FindPanel(BrironoPanelID);
            if (panel == null)
            {
                Logger.Debug("Adding the ribbon panel to {0}.", tab.Id);
                panel = CreateBrironoPanel();
                tab.Panels.Add(panel);
            }
            // The profile's visibility is applied on the first pass only. Later calls leave
            // IsVisible as it is, even on a panel that was created anew.
            if (!workspaceProcessed)
            {
                panel.IsVisible = !IsBrironoPanelHiddenInProfile();
                workspaceProcessed = true;
            }
        }

        private static RibbonPanel CreateBrironoPanel()
        {
            var source = new RibbonPanelSource
            {
                Id = BrironoPanelID,
                UID = BrironoPanelUID,
                Title = Strings.RIBBON_TITLE_PANEL_BRIRONO
            };
            // This button always sends the same command. None of these lambdas runs here; each
            // runs when its button is clicked.
            source.Items.Add(CreateButton(BrironoButtonID, "launch_brirono", RibbonItemSize.Large,
                Strings.RIBBON_TITLE_BUTTON_BRIRONO, Strings.RIBBON_TOOLTIP_TITLE_LAUNCH_BRIRONO,
                Strings.RIBBON_TOOLTIP_CONTENT_LAUNCH_BRIRONO, Strings.RIBBON_TOOLTIP_EXPANDED_CONTENT_LAUNCH_BRIRONO,
                () => "AeccGradingOpt"));
            // These toggle buttons use one pattern: when the state flag is true the click sends
            // the hide or off command, otherwise the show or on command. For example,
            // OverallVisibility true sends AeccGFHidePalettes.
            source.Items.Add(CreateButton(VisibilityButtonID, "ui_visibility", RibbonItemSize.Standard,
                Strings.RIBBON_TITLE_BUTTON_UI_VISIBILITY, Strings.RIBBON_TOOLTIP_TITLE_UI_VISIBILITY,
                Strings.RIBBON_TOOLTIP_CONTENT_UI_VISIBILITY, Strings.RIBBON_TOOLTIP_EXPANDED_CONTENT_UI_VISIBILITY,
                () => RibbonButtonState.State.OverallVisibility ? "AeccGFHidePalettes" : "AeccGFShowPalettes"));
            source.Items.Add(CreateButton(ObjectBrowserButtonID, "object_browser", RibbonItemSize.Standard,
                Strings.RIBBON_TITLE_BUTTON_OBJECT_BROWSER, Strings.RIBBON_TOOLTIP_TITLE_OBJECT_BROWSER,
                Strings.RIBBON_TOOLTIP_CONTENT_OBJECT_BROWSER, Strings.RIBBON_TOOLTIP_EXPANDED_CONTENT_OBJECT_BROWSER,
                () => RibbonButtonState.State.ObjectBrowserVisible ? "AeccGFObjectBrowserOff" : "AeccGFObjectBrowser"));
            source.Items.Add(CreateButton(ToolPaletteButtonID, "tool_palette", RibbonItemSize.Standard,
                Strings.RIBBON_TITLE_BUTTON_TOOL_PALETTE, Strings.RIBBON_TOOLTIP_TITLE_TOOL_PALETTE,
                Strings.RIBBON_TOOLTIP_CONTENT_TOOL_PALETTE, Strings.RIBBON_TOOLTIP_EXPANDED_CONTENT_TOOL_PALETTE,
                () => RibbonButtonState.State.ToolPaletteVisible ? "AeccGradingOptPaletteOff" : "AeccGradingOptPalette"));
            // The help button passes null as its expanded tooltip content.
            source.Items.Add(CreateButton(HelpButtonID, "help_center", RibbonItemSize.Standard,
                Strings.RIBBON_TITLE_BUTTON_HELP_CENTER, Strings.RIBBON_TOOLTIP_TITLE_HELP_CENTER,
                Strings.RIBBON_TOOLTIP_CONTENT_HELP_CENTER, null,
                () => RibbonButtonState.State.HelpCenterUIVisible ? "AeccGFHelpLearningOff" : "AeccGFHelpLearning"));
            return new RibbonPanel { Source = source };
        }

        private static RibbonButton CreateButton(string id, string imageName, RibbonItemSize size, string text,
            string toolTipTitle, string toolTipContent, string toolTipExpandedContent, Func<string> command)
        {
            var button = new RibbonButton
            {
                Id = id,
                Text = text,
                ShowText = true,
                ShowImage = true,
                Size = size,
                ToolTip = new RibbonToolTip { Title = toolTipTitle, Content = toolTipContent, ExpandedContent = toolTipExpandedContent },
                CommandHandler = new RibbonCommandHandler(command)
            };
            // The image is set after the button is fully built. A missing or broken image resource
            // then costs only the image, and the button is still returned.
            try
            {
                SetImages(button, imageName);
            }
            catch (Exception e)
            {
                // Without its image the button shows its text only.
                Logger.Debug("No image for ribbon button {0}: {1}", id, e.Message);
            }
            return button;
        }

        private static void SetImages(RibbonButton button, string imageName)
        {
            var images = new ThemedResourceImageSource();
            // The key is the image name with .png appended, so "tool_palette" is looked up as
            // "tool_palette.png".
            button.Image = images[imageName + ".png"];
            // Large and small image share one source, so the Large launch button and the Standard
            // buttons use the same picture.
            button.LargeImage = button.Image;
        }

        /// <summary>
        /// Runs the button's command (the name the command function gives now) on the command line.
        /// </summary>
        private class RibbonCommandHandler : ICommand
        {
            /// <summary>
            /// This is kept as a function, not a string, so the command name can differ between
            /// clicks.
            /// </summary>
            private readonly Func<string> command;

            public RibbonCommandHandler(Func<string> command)
            {
                this.command = command;
            }

            public event EventHandler CanExecuteChanged;

            public bool CanExecute(object parameter)
            {
                // This always returns true, so this handler never disables the button.
                return true;
            }

            public void Execute(object parameter)
            {
                // command() is called here, at click time. The appended newline ends the command
                // as if Enter were pressed, and the command is echoed. When no document is active,
                // the click does nothing.
                Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(command() + "\n", true, false, true);
            }
        }
    }
}
