/*
 * Registers the GradingOpt commands, and each command checks the active document before passing
 * work to a controller, palette, UI singleton or another command class. CanRunCommand is the
 * shared check. It refuses when no document is active, and when the document is flagged with an
 * incompatible version it prints a message and refuses. Show commands that fail the check still
 * raise the ribbon state's matching visibility notification, while the hide commands skip the
 * check entirely. CmdSetVersion reads and rewrites the model version stored in the drawing, and
 * the help center toggles also report a usage waypoint.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.Brirono.Data;
using Autodesk.Civil.Brirono.UI;
using System;
using System.Resources;

namespace Autodesk.Civil.Brirono.Command
{
    public static class BrironoCommand
    {
        /// <summary>
        /// Resource ids for the localized command names; each value equals the local-name argument
        /// of the matching CommandMethod attribute below.
        /// </summary>
        internal const string LOCAL_ID_CMD_GRADING_OPT = "CMD_GRADING_OPT";
        internal const string LOCAL_ID_CMD_GRADING_OPT_EXIT = "CMD_GRADING_OPT_EXIT";
        internal const string LOCAL_ID_CMD_GF_OBJECT_BROWSER = "CMD_GF_OBJECT_BROWSER";
        internal const string LOCAL_ID_CMD_GF_OBJECT_BROWSER_OFF = "CMD_GF_OBJECT_BROWSER_OFF";

        internal const string LOCAL_ID_CMD_GF_SHOW_PALETTES = "CMD_GF_SHOW_PALETTES";
        internal const string LOCAL_ID_CMD_GF_HIDE_PALETTES = "CMD_GF_HIDE_PALETTES";

        internal const string LOCAL_ID_CMD_GRADING_OPT_REVEAL = "CMD_GRADING_OPT_REVEAL";
        internal const string LOCAL_ID_CMD_GRADING_OPT_SET_TYPE = "CMD_GRADING_OPT_SET_TYPE";
        internal const string LOCAL_ID_CMD_GRADING_OPT_TOOL_PALETTE = "CMD_GRADING_OPT_TOOL_PALETTE";
        internal const string LOCAL_ID_CMD_GRADING_OPT_TOOL_PALETTE_OFF = "CMD_GRADING_OPT_TOOL_PALETTE_OFF";
        internal const string LOCAL_ID_CMD_GRADING_OPT_INCLINATION_DIRECTION = "CMD_GRADING_OPT_INCLINATION_DIRECTION";
        internal const string LOCAL_ID_CMD_GF_HELP_CENTER = "CMD_GF_HELP_CENTER";
        internal const string LOCAL_ID_CMD_GF_HELP_CENTER_OFF = "CMD_GF_HELP_CENTER_OFF";
        /// <summary>
        /// Looks up strings in the resources embedded with this type; CommandLocalName returns
        /// whatever GetString yields for an id, which is null when the id has no entry.
        /// </summary>
        static ResourceManager rm = new ResourceManager(typeof(BrironoCommand));
        public static string CommandLocalName(string stringId)
        {
            return rm.GetString(stringId);
        }
        /// <summary>
        /// Returns false when no document is active. When the flag read through
        /// VersionStateExtension is set, it writes the incompatible-version message and returns
        /// false. Otherwise it returns true.
        /// </summary>
        public static bool CanRunCommand()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                if (doc.IsIncompatibleGoVersion())
                {
                    doc.Editor.WriteMessage(Strings.INCOMPATIBLE_VERSION);
                    return false;
                }
                return true;
            }
            return false;
        }

        [CommandMethod("GradingOpt", "AeccGradingOpt", "CMD_GRADING_OPT", CommandFlags.Modal)]
        public static void CmdBrirono()
        {
            if (CanRunCommand())
            {
                BrironoController.LaunchGroundfroce();
            }
        }

        [CommandMethod("GradingOpt", "AeccGradingOptExit", "CMD_GRADING_OPT_EXIT", CommandFlags.Modal)]
        public static void CmdStopBrirono()
        {
            // Not checked by CanRunCommand, so the tool can be exited even in a document that
            // would fail the check.
            BrironoController.Exit();
        }

        [CommandMethod("GradingOpt", "AeccGFObjectBrowser", "CMD_GF_OBJECT_BROWSER", CommandFlags.Modal)]
        public static void CmdShowObjectBrowser()
        {
            if (CanRunCommand())
            {
                ObjectBrowser.Create();
                ObjectBrowser.Instance().ShowUi();
            }
            else
            {
                // When the check refuses, nothing is shown; the ribbon state only raises its
                // object browser visibility notification.
                RibbonButtonState.State.FireObjectBrowserVisibilityChanged();
            }
        }

        [CommandMethod("GradingOpt", "AeccGFObjectBrowserOff", "CMD_GF_OBJECT_BROWSER_OFF", CommandFlags.Modal)]
        public static void CmdHideObjectBrowser()
        {
            // Hiding skips CanRunCommand and does nothing when no browser instance exists yet.
            if (ObjectBrowser.Instance() != null)
            {
                ObjectBrowser.Instance().HideUi();
            }
        }

        [CommandMethod("GradingOpt", "AeccGFShowPalettes", "CMD_GF_SHOW_PALETTES", CommandFlags.Modal)]
        public static void CmdShowPalettes()
        {
            if (CanRunCommand())
            {
                // Setting OverallVisibility is the entire action here; the ribbon state object is
                // what reacts to the change.
                RibbonButtonState.State.OverallVisibility = true;
            }
            else
            {
                RibbonButtonState.State.FireOverallVisibilityChanged();
            }
        }

        [CommandMethod("GradingOpt", "AeccGFHidePalettes", "CMD_GF_HIDE_PALETTES", CommandFlags.Modal)]
        public static void CmdHidePalettes()
        {
            // Not checked, so palettes can be hidden even when the document is flagged
            // incompatible or none is active.
            RibbonButtonState.State.OverallVisibility = false;
        }

        [CommandMethod("GradingOpt", "AeccGradingOptReveal", "CMD_GRADING_OPT_REVEAL", CommandFlags.Redraw)]
        public static void CmdDrawReveal()
        {
            if (CanRunCommand())
            {
                RevealCommand.CmdDrawReveal();
            }
        }

        [CommandMethod("GradingOpt", "AeccGradingOptSetType", "CMD_GRADING_OPT_SET_TYPE", CommandFlags.Redraw)]
        public static void SetGradingType()
        {
            if (CanRunCommand())
            {
                ToolPaletteCommand.SetGradingType();
            }
        }

        [CommandMethod("GradingOpt", "AeccGradingOptPalette", "CMD_GRADING_OPT_TOOL_PALETTE", CommandFlags.Modal)]
        public static void ShowPropertyPalette()
        {
            if (CanRunCommand())
            {
                OptToolPalette.Show();
            }
            else
            {
                RibbonButtonState.State.FireToolPaletteVisibilityChanged();
            }
        }

        [CommandMethod("GradingOpt", "AeccGradingOptPaletteOff", "CMD_GRADING_OPT_TOOL_PALETTE_OFF", CommandFlags.Modal)]
        public static void HidePropertyPalette()
        {
            OptToolPalette.Hide();
        }

        [CommandMethod("GradingOpt", "AeccGradingOptInclinationDirection", "CMD_GRADING_OPT_INCLINATION_DIRECTION", CommandFlags.Redraw)]
        public static void CmdSetInclinationDirection()
        {
            if (CanRunCommand())
            {
                ZoneCommand.CmdSetInclinationDirection();
            }
        }

        [CommandMethod("GradingOpt", "AeccGFHelpLearning", "CMD_GF_HELP_CENTER", CommandFlags.Modal)]
        public static void ShowHelpCenter()
        {
            if (CanRunCommand())
            {
                HelpCenterUI.Create();
                HelpCenterUI.Instance().ShowUi();
                // The waypoint is logged with visible set to true only after the panel is shown;
                // the Off command logs false, and only when an instance exists.
                LogHelpCenterToADP(true);
            }
            else
            {
                RibbonButtonState.State.FireHelpCenterUIVisibilityChanged();
            }
        }

        [CommandMethod("GradingOpt", "AeccGFHelpLearningOff", "CMD_GF_HELP_CENTER_OFF", CommandFlags.Modal)]
        public static void HideHelpCenter()
        {
            if (HelpCenterUI.Instance() != null)
            {
                HelpCenterUI.Instance().HideUi();
                LogHelpCenterToADP(false);
            }
        }

        /// <summary>
        /// Shows the stored model version in the prompt and parses the reply. It writes the new
        /// version back in a second transaction, which commits only when SetModelVersion reports
        /// success.
        /// </summary>
        public static void CmdSetVersion()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Placeholder that GetModelVersion replaces straight away.
            var version = new SemVersion(0, 0, 0, -1);
            using (var t = SafeTransaction.GetTransaction(doc.Database, true))
            {
                version = GfModelData.GetModelVersion(doc.Database, t.Trans);
            }
            var question = string.Format("Enter new version ({0})", version);
            var res = doc.Editor.GetString(question);
            // Any prompt status other than OK leaves the stored version untouched.
            if (res.Status == PromptStatus.OK)
            {
                try
                {
                    // Parsing happens before the write transaction opens; a FormatException from
                    // it is reported below and nothing is written.
                    version = SemVersion.FromString(res.StringResult);
                    using (var t = SafeTransaction.GetTransaction(doc.Database, true))
                    {
                        if (GfModelData.SetModelVersion(doc.Database, t.Trans, version))
                        {
                            t.Commit();
                            doc.Editor.WriteMessage($"Version changed to {version}");
                        }
                        else
                            doc.Editor.WriteMessage("Failed to change version.");
                    }
                }
                catch (System.FormatException)
                {
                    doc.Editor.WriteMessage("Version format incorrect.");
                }
            }
        }

        private static void LogHelpCenterToADP(bool visible)
        {
            // Builds one waypoint event for the help and learning panel with two attributes and
            // finishes it with reached().
            var adpWaypoint = new Internal.AdpWaypoint("CIV3D.GFHelpLearning");
            DateTime t0 = new DateTime(2023, 1, 1);
            // Reports whole seconds elapsed since a fixed reference moment.
            TimeSpan elapsed = new TimeSpan(DateTime.Now.Ticks - t0.Ticks);
            // The cast to int drops the fraction, so 90.7 elapsed seconds are reported as 90.
            adpWaypoint.addAttribute("SecondStarted", (int)elapsed.TotalSeconds);
            adpWaypoint.addAttribute("Visible", visible);
            adpWaypoint.reached();
        }
    }
}
