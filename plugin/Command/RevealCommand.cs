/*
 * Runs the interactive command that adds a reveal to a building pad. It selects the pad through
 * CommandHelper and reads the pad's projected outline and stored reveals. It then drives two jigs
 * for the start and end positions and writes the new reveal back. RevealData supplies the reveal
 * list, the minimum length and the parameter-to-station conversion, while the executing RevealTool
 * supplies the four elevation offsets and its unit system. The two prompt helpers keep re-dragging
 * until the user picks a valid spot or leaves the jig, and report why a pick was rejected.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.Brirono.UI;
using System;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
namespace Autodesk.Civil.Brirono.Command
{
    using Autodesk.Civil.Brirono.Data;

    public static class RevealCommand
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Fixed colour given to every reveal this command creates.
        /// </summary>
        private static readonly Color DefaultRevealColor =
            new Color { r = 182, g = 86, b = 86 };

        /// <summary>
        /// Picks one building pad, then prompts for start and end stations on its closed outline
        /// and stores the new reveal. Whatever the outcome, it reselects the pad, and focuses the UI
        /// on it when its reveal data could be read.
        /// </summary>
        public static void CmdDrawReveal()
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc != null && RevealTool.ExecutingTool == null)
            {
                // Creates the executing tool when none exists, taking its unit system from the
                // active drawing; an existing tool is reused unchanged.
                RevealTool.UseReavelTool(PropertyFormats.IsImperial(doc.Database));
            }
            RevealTool revealTool = RevealTool.ExecutingTool;
            if (doc != null && revealTool != null)
            {
                var selResult = CommandHelper.SelectGradingObject(doc, ToolType.BuildingPad, Strings.PROMPT_SELECT_BUILDING_PAD);
                if (selResult.Status == PromptStatus.OK)
                {
                    var ids = selResult.Value.GetObjectIds();
                    // Only the ids are needed afterwards, so the selection set is disposed right
                    // away.
                    selResult.Value.Dispose();
                    if (ids.Length == 1)
                    {
                        Curve3d curve = null;
                        RevealData data = null;
                        int revealIndex = -1;

                        // Get data
                        using (var t = SafeTransaction.GetTransaction(ids[0].Database, true))
                        {
                            var dbObj = t.GetObject(ids[0], OpenMode.ForRead);
                            if (dbObj != null)
                            {
                                // The pad's outline as a 3D curve; reveal data is read only when
                                // this curve exists, so data stays null otherwise.
                                curve = GradingGeometry.GetProjectedCurve(dbObj);
                                if (curve != null)
                                {
                                    data = RevealData.GetRevealData(dbObj, t.Trans);
                                }
                            }
                            t.Commit();
                        }

                        // Reveal spans may wrap around the outline, so a reveal is placed only on
                        // a closed curve; an open or missing curve goes straight to reselection.
                        if (curve != null && curve.IsClosed())
                        {
                            // Prompt start station
                            var jigStart = new Autodesk.Civil.Brirono.UI.RevealStartJig(curve, data);
                            var startResult = PromptStartStation(doc, jigStart);

                            if (startResult.Status == PromptStatus.OK)
                            {
                                // Prompt end station
                                var jigEnd = new Autodesk.Civil.Brirono.UI.RevealEndJig(curve, jigStart.CurrentParameter, data);
                                // The end jig starts from the parameter picked in the start jig,
                                // and MinimumRevealLength sets its shortest acceptable span.
                                jigEnd.MinimumLength = RevealData.MinimumRevealLength;
                                var endResult = PromptEndStation(doc, jigEnd);
                                if (endResult.Status == PromptStatus.OK)
                                {
                                    using (var t = SafeTransaction.GetTransaction(ids[0].Database, true))
                                    {
                                        var reveal = new Reveal();
                                        reveal.Color = DefaultRevealColor;
                                        // Jig results are curve parameters; they are stored as
                                        // arc-length stations measured from the curve's lower
                                        // bound.
                                        reveal.StartStation = RevealData.ParameterToStation(curve, jigStart.CurrentParameter);
                                        reveal.EndStation = RevealData.ParameterToStation(curve, jigEnd.CurrentParameter);
                                        reveal.StationIncrease = jigEnd.StationIncrease;

                                        var elOffsets = new[]
                                        {
                                            revealTool.StartElevationOffsetLow,
                                            revealTool.StartElevationOffsetHigh,
                                            revealTool.EndElevationOffsetLow,
                                            revealTool.EndElevationOffsetHigh
                                        };
                                        var isImperial = PropertyFormats.IsImperial(doc.Database);
                                        // The offsets are held in the tool's unit system. When
                                        // that differs from the drawing's, each of the four values
                                        // is converted using the drawing's imperial flag before
                                        // being stored.
                                        if (isImperial != revealTool.IsImperial())
                                        {
                                            for (int i = 0; i < elOffsets.Length; i++)
                                            {
                                                elOffsets[i] = GfToolExecutor.ConvertLengthValue(isImperial, elOffsets[i]);
                                            }
                                        }

                                        reveal.StartElevationOffsetLow = elOffsets[0];
                                        reveal.StartElevationOffsetHigh = elOffsets[1];
                                        reveal.EndElevationOffsetLow = elOffsets[2];
                                        reveal.EndElevationOffsetHigh = elOffsets[3];

                                        // AddReveal assigns the next index, and a default name
                                        // when none is set. The index is kept, and the transaction
                                        // committed, only if writing the JSON back succeeds.
                                        data.AddReveal(reveal);
                                        if (RevealData.SetRevealData(t.GetObject(ids[0], OpenMode.ForRead), data, t.Trans))
                                        {
                                            revealIndex = reveal.Index;
                                            t.Commit();
                                        }
                                    }
                                }
                            }
                        }
                        curve?.Dispose();

                        // Runs on every path once a pad was picked, restoring the pad as the
                        // implied selection.
                        doc.Editor.SetImpliedSelection(ids);
                        if (data != null)
                        {
                            // childIndex is the new reveal's index, or -1 when nothing was stored.
                            CommonUI.SelectInUI(new SelectionId()
                            {
                                type = ElementCategoryTypeUI.BuildingPad,
                                itemId = data.ParentItemId,
                                childIndex = revealIndex
                            });
                        }
                        RegenUtils.RedrawGrips();
                    }
                }
            }
        }

        /// <summary>
        /// Loops on the end jig. A keyword toggles UseLongHalf and re-drags without a message, and
        /// a non-OK status or a valid jig ends the loop. Any other result prints the reason and
        /// re-drags.
        /// </summary>
        private static PromptResult PromptEndStation(Document doc, Autodesk.Civil.Brirono.UI.RevealEndJig jigEnd)
        {
            jigEnd.LineWidthInPixels = GripSize();
            var endResult = doc.Editor.Drag(jigEnd);
            while (true)
            {
                if (endResult.Status == PromptStatus.Keyword)
                {
                    jigEnd.UseLongHalf = !jigEnd.UseLongHalf;
                    endResult = doc.Editor.Drag(jigEnd);
                    continue;
                }
                if (endResult.Status != PromptStatus.OK ||
                    jigEnd.Valid)
                {
                    break;
                }
                // A too-short span takes precedence; any other invalid end is reported as an
                // overlap with an existing reveal.
                if (jigEnd.Length < jigEnd.MinimumLength)
                {
                    doc.Editor.WriteMessage(Strings.REVEAL_IS_TOO_SHORT + "\n");
                }
                else
                {
                    doc.Editor.WriteMessage(Strings.CANNOT_ADD_OVERLAPING_REVEALS + "\n");
                }
                endResult = doc.Editor.Drag(jigEnd);
            }

            return endResult;
        }

        /// <summary>
        /// Reads the GRIPSIZE system variable for the jig line width, logging any failure and
        /// falling back to 5.
        /// </summary>
        private static int GripSize()
        {
            try
            {
                return Convert.ToInt32(
                    AcadApp.GetSystemVariable("GRIPSIZE"));
            }
            catch (Exception exc)
            {
                Logger.Error(exc);
            }
            return 5;
        }

        private static PromptResult PromptStartStation(Document doc, Autodesk.Civil.Brirono.UI.RevealStartJig jigStart)
        {
            jigStart.LineWidthInPixels = GripSize();
            var startResult = doc.Editor.Drag(jigStart);
            // Only an OK pick on an invalid spot repeats; cancel or any other status returns at
            // once.
            while (startResult.Status == PromptStatus.OK &&
                  !jigStart.Valid)
            {
                doc.Editor.WriteMessage(Strings.CANNOT_ADD_OVERLAPING_REVEALS + "\n");
                startResult = doc.Editor.Drag(jigStart);
            }
            return startResult;
        }
    }
}
