/*
 * Lets the user set the inclination direction of zones. It selects zone objects, checks that each
 * has minimum zone inclination turned on, and checks that the Standard text style exists. It then
 * runs a jig from a picked first point and writes the jig's angle in degrees to each selected
 * zone. Reading happens in one transaction and writing in a second, committed one. The selection
 * is restored and grips redrawn at the end, whether or not anything changed.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.Brirono.Data;

namespace Autodesk.Civil.Brirono.Command;

public static class ZoneCommand
{
    public static void CmdSetInclinationDirection()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var result = CommandHelper.SelectGradingObject(doc, ToolType.Zone,
            Strings.PROMPT_SELECT_ZONE_TO_SET_INCLINATION_DIRECTION);

        if (result.Status != AutoCAD.EditorInput.PromptStatus.OK)
        {
            return;
        }

        // The ids are copied out before the selection set is disposed.
        var objIds = result.Value.GetObjectIds();
        result.Value.Dispose();

        if (objIds.Length < 1)
        {
            return;
        }

        const string DEFAULT_TEXT_STYLE = "Standard";

        // This ends true only if every entity is found and has the flag set; the first failure
        // breaks the loop with it false.
        var canSetIncDir = false;
        var extents = new Extents3d();

        TextStyle? textStyle = null;
        using (var trans = SafeTransaction.GetTransaction(objIds[0].Database, true)) 
        {
            foreach (var objId in objIds)
            {
                var entity = trans.GetObject(objId, OpenMode.ForRead) as Entity;
                if (entity == null)
                {
                    Logger.Error("Cannot find grading object.");
                    canSetIncDir = false;
                    break;
                }

                extents.AddExtents(entity.GeometricExtents);

                var minZoneIncl = GfElementProperties.Get(trans.Trans, ToolType.Zone, entity, PropNames.MinimumZoneInclination);
                if (minZoneIncl is bool && (bool)minZoneIncl)
                {
                    canSetIncDir = true;
                }
                else
                {
                    canSetIncDir = false;
                    break;
                }
            }

            var textStyleTable = trans.GetObject(doc.Database.TextStyleTableId, OpenMode.ForRead) as TextStyleTable;
            // The jig needs a TextStyle built from the Standard record; without it the command
            // stops before asking for a point.
            if (textStyleTable != null && textStyleTable.Has(DEFAULT_TEXT_STYLE))
            {
                textStyle = new TextStyle();
                textStyle.FromTextStyleTableRecord(DEFAULT_TEXT_STYLE);
            }
            else
            {
                Logger.Error("Cannot find standard text style.");
            }
        }

        if (textStyle != null && canSetIncDir)
        {
            var ptResult = doc.Editor.GetPoint(Strings.PROMPT_INCLINATION_FIRST_POINT);
            if (ptResult.Status == PromptStatus.OK)
            {
                doc.Editor.WriteMessage("\n");

                var jig = new UI.InclinationDirectionJig(ptResult.Value, textStyle);
                var jigResult = doc.Editor.Drag(jig);
                if (jigResult.Status == PromptStatus.OK)
                {
                    // The same angle is written to all selected zones in one committed
                    // transaction.
                    var incl = jig.CurrentDegrees;
                    using (var trans = SafeTransaction.GetTransaction(objIds[0].Database, true))
                    {
                        foreach (var objId in objIds)
                        {
                            var obj = trans.GetObject(objId, OpenMode.ForRead) as DBObject;
                            GfElementProperties.Set(trans.Trans, ToolType.Zone, obj, PropNames.InclinationDirection, incl);
                        }

                        trans.Commit();
                    }
                }
            }
        }

        // This runs even after a cancel or refusal, so the user keeps the original selection.
        doc.Editor.SetImpliedSelection(objIds);
        RegenUtils.RedrawGrips();
    }

    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
}
