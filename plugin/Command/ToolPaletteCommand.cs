/*
 * Starts grading tools, and cancels or runs AutoCAD commands on the active document.
 * SetGradingType runs a pending tool executor if one exists. Otherwise it asks the user for a tool
 * class name, builds the executor by reflection, and then selects whatever objects that executor
 * returns. CancelRunningCommand sends enough Ctrl+C characters to unwind each active command
 * level, and ExecuteCommand calls it before queuing a new command.
 */
using System;

using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Autodesk.Civil.Brirono.Command;

public static class ToolPaletteCommand
{
    public static void SetGradingType()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
        {
            return;
        }

        var exec = GradingElementTool.Executor();
        if (exec == null)
        {
            var promptMessage = Strings.PROMPT_GRADING_ELEMENT_TYPE;
            // The keywords are the tool class names, so the chosen keyword can be turned straight
            // back into a type name in GradingElementTool's namespace. Blank and arbitrary input
            // are refused.
            var defaults = typeof(AlignedEdgeTool).Name + " " +
                           typeof(BendLineTool).Name + " " +
                           typeof(BoundedPointTool).Name + " " +
                           typeof(BuildingPadTool).Name + " " +
                           typeof(CurbTool).Name + " " +
                           typeof(DrainLineTool).Name + " " +
                           typeof(ElevationOffsetTool).Name + " " +
                           typeof(ExclusionZoneTool).Name + " " +
                           typeof(LowPointTool).Name + " " +
                           typeof(PondTool).Name + " " +
                           typeof(ZoneTool).Name + " " +
                           typeof(RetainingWallTool).Name + " " +
                           typeof(RidgeLineTool).Name + " " +
                           typeof(PathwayTool).Name;
            var promptOptions = new AutoCAD.EditorInput.PromptKeywordOptions(promptMessage, defaults);
            promptOptions.AllowNone = false;
            promptOptions.AllowArbitraryInput = false;
            var result = doc.Editor.GetKeywords(promptOptions);
            if (result.Status == AutoCAD.EditorInput.PromptStatus.OK)
            {
                try
                {
                    // If the name does not resolve, Type.GetType returns null and Activator
                    // throws; the error is logged and exec stays null, so nothing runs.
                    exec = GfToolExecutor.Create(Activator.CreateInstance(Type.GetType(
                        string.Format("{0}.{1}", typeof(GradingElementTool).Namespace, result.StringResult))) as GradingElementTool);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
        }

        if (exec != null)
        {
            GradingElementTool.ResetExecutor();
            var objIds = exec.Execute();
            // Objects that were created become the pickfirst selection, and their grips are
            // redrawn.
            if (objIds != null)
            {
                doc.Editor.SetImpliedSelection(objIds);
                RegenUtils.RedrawGrips();
            }
        }
    }

    public static void CancelRunningCommand()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;

        const char CtrlC = (char)3;
        var commandNames = (string)Application.GetSystemVariable("CMDNAMES");
        if (commandNames.Length > 0) 
        {
            // CMDNAMES separates nested transparent commands with apostrophes, so "LINE'ZOOM"
            // gives 2 levels and four Ctrl+C characters, two per level.
            var numCommandLevels = commandNames.Split('\'').Length;
            var cancelInput = string.Empty;
            for (var i = 0; i < numCommandLevels; i++)
            {
                cancelInput += $"{CtrlC}{CtrlC}";
            }
            doc.SendStringToExecute(cancelInput, true, false, true);
        }
        else
        {
            // When no command is named, two Ctrl+C are sent only while the editor is not
            // quiescent.
            if (!doc.Editor.IsQuiescent)
            {
                var cancelInput = String.Format("{0:c}{0:c}", CtrlC);
                doc.SendStringToExecute(cancelInput, true, false, true);
            }
        }
    }
    public static void ExecuteCommand(string commandName)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        CancelRunningCommand();
        // The trailing newline acts as Enter, and this string is queued after the cancel input
        // sent just before it.
        string command = commandName + "\n";
        doc.SendStringToExecute(command, true, false, true);
    }
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
}
