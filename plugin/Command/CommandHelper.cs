/*
 * Prompts for one grading object of a given tool type. A DXF-name filter built from the tool's
 * applied classes limits what can be picked. A SelectionAdded handler chosen for the type then
 * drops any picked object that lacks that tool's property set.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Autodesk.Civil.Brirono.Command
{
    public static class CommandHelper
    {
        public static PromptSelectionResult SelectGradingObject(Document doc, ToolType type, string promptMessage)
        {
            PromptSelectionOptions pso = new PromptSelectionOptions();
            pso.MessageForAdding = promptMessage;
            pso.AllowDuplicates = false;
            pso.AllowSubSelections = false;
            // SingleOnly ends the prompt after one pick instead of waiting for Enter.
            pso.SingleOnly = true;

            List<TypedValue> typeVals = new List<TypedValue>();
            // The <OR and OR> markers wrap the class entries, so an object passes if its DXF name
            // matches any one of them.
            typeVals.Add(new TypedValue((int)DxfCode.Operator, "<OR"));
            foreach (RXClass oClass in GradingElementTool.GetAppliedClasses(type))
            {
                typeVals.Add(new TypedValue((int)DxfCode.Start, oClass.DxfName));
            }
            typeVals.Add(new TypedValue((int)DxfCode.Operator, "OR>"));
            SelectionFilter filter = new SelectionFilter(typeVals.ToArray());

            SelectionAddedEventHandler selectionHandler = GetSelectionAddedHandler(type);

            // The handler is attached only for the duration of the prompt and detached before the
            // result is returned.
            doc.Editor.SelectionAdded += selectionHandler;
            using (CommonUI.KeepSelectedItems)
            {
                var selResult = doc.Editor.GetSelection(pso, filter);
                // Prompts again as long as the result is Error with no selection set; OK, Cancel
                // and every other status leave the loop.
                while (selResult.Status == PromptStatus.Error && selResult.Value == null)
                {
                    selResult = doc.Editor.GetSelection(pso, filter);
                }
                doc.Editor.SelectionAdded -= selectionHandler;
                return selResult;
            }
        }

        /// <summary>
        /// Zone and BuildingPad get a filtering handler; every other type gets one that leaves the
        /// selection as it is.
        /// </summary>
        private static SelectionAddedEventHandler GetSelectionAddedHandler(ToolType type)
        {
            switch (type)
            {
                case ToolType.Zone: return HandleZoneSelectionAddedEvent;
                case ToolType.BuildingPad: return HandleBuildingPadSelectionAddedEvent;
                default: return HandleNothingSelectionAddedEvent;
            }
        }

        private static void HandleSelectionAddedEvent(object sender, SelectionAddedEventArgs args, ToolType type)
        {
            var ids = args.AddedObjects.GetObjectIds();
            if (ids.Length == 0)
            {
                return;
            }
            using (var t = SafeTransaction.GetTransaction(ids[0].Database, true))
            {
                for (int i = 0; i < ids.Length; i++)
                {
                    // An object whose property set id for this tool type is not valid is removed
                    // from the added objects, so it does not join the selection.
                    if (!GfElementPropertySetDef.GetElementPropertySetId(t.GetObject(ids[i], OpenMode.ForRead), t.Trans, type).IsValid)
                    {
                        args.Remove(i);
                    }
                }
            }
        }

        private static void HandleBuildingPadSelectionAddedEvent(object sender, SelectionAddedEventArgs args)
        {
            HandleSelectionAddedEvent(sender, args, ToolType.BuildingPad);
        }

        private static void HandleZoneSelectionAddedEvent(object sender, SelectionAddedEventArgs args)
        {
            HandleSelectionAddedEvent(sender, args, ToolType.Zone);
        }

        private static void HandleNothingSelectionAddedEvent(object sender, SelectionAddedEventArgs args)
        {
        }
    }
}
