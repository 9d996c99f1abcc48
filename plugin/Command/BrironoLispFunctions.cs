/*
 * Exposes grading data and panels to AutoLISP: each LispFunction method either reads the active
 * drawing's state from GetDrawingState or forwards a request to CommonUI, converting between
 * ResultBuffer values and plugin types. Items travel to and from LISP as lists of three values:
 * category type, item id and child index. A child index of -1 means the item itself, and a
 * non-negative one picks a building pad reveal. Incoming buffers arrive as flat arrays with
 * ListBegin and ListEnd markers, so GetSelectionIds, FindMatchingListEndPos and GetChanges find
 * values by position. Several functions call CommonUI.SyncStateChanges before reading state or
 * after making changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.Civil.Brirono.Data;

using Newtonsoft.Json.Linq;

namespace Autodesk.Civil.Brirono.Command;

public static class BrironoLispFunctions
{
    /// <summary>
    /// Maps a CLR type to the LISP type code used to return it; AddPropValueToResultBuffer consults
    /// it after its color and bool cases, so an int goes back as Int16 and an unlisted type is
    /// returned as nothing.
    /// </summary>
    public static readonly Dictionary<Type, LispDataType> LispDataTypeMap = new()
    {
        { typeof(int), LispDataType.Int16 },
        { typeof(double), LispDataType.Double },
        { typeof(string), LispDataType.Text }
    };

    [LispFunction("gf-ui-visible")]
    public static bool gfUIVisible(ResultBuffer args)
    {
        if (args == null)
        {
            return false;
        }

        var arguments = args.AsArray();
        if (arguments.Length == 0)
        {
            return false;
        }

        // State changes are synced before any Visible flag is read.
        CommonUI.SyncStateChanges();

        // The tag is compared lower-cased, so "Property_Panel" matches; an unknown tag returns
        // false, like a missing argument.
        switch (arguments[0].Value.ToString().ToLower())
        {
            case "property_panel": return PropertyPalette.Instance().Visible;
            case "object_browser": return ObjectBrowser.Instance().Visible;
            case "result_options": return ResultOptionsUI.Instance().Visible;
            case "style_selector": return UI.StyleSelectorUI.Instance().Visible;
            default: return false;
        }
    }

    [LispFunction("gf-dock-ui")]
    public static bool gfDockUI(ResultBuffer args)
    {
        if (args == null)
        {
            return false;
        }

        var arguments = args.AsArray();
        // Exactly two arguments are expected: a panel tag and a side flag.
        if (arguments.Length != 2)
        {
            return false;
        }

        var tag = arguments[0].Value.ToString().ToLower();
        // Only the T atom docks left; nil or any other value docks right. Only the property panel
        // and the object browser can be docked; other tags return false.
        var left = arguments[1].TypeCode == (short)LispDataType.T_atom;

        switch (tag)
        {
            case "property_panel":
                PropertyPalette.Instance().Dock(left ? DockSides.Left : DockSides.Right);
                return true;
            case "object_browser":
                ObjectBrowser.Instance().Dock(left ? DockSides.Left : DockSides.Right);
                return true;
            default:
                return false;
        }
    }

    [LispFunction("gf-selected-items")]
    public static ResultBuffer gfSelectedItems(ResultBuffer args)
    {
        CommonUI.SyncStateChanges();

        var ret = new ResultBuffer();
        // The result is one outer list holding a (type id childIndex) list per selected item; with
        // nothing selected it is an empty list.
        ret.Add(new TypedValue((int)LispDataType.ListBegin));

        var state = Application.DocumentManager.MdiActiveDocument.GetDrawingState();
        foreach (var selectedItem in state.gfState.selectedItems)
        {
            AddSelectionIdToResultBuffer(ret, selectedItem);
        }

        ret.Add(new TypedValue((int)LispDataType.ListEnd));
        return ret;
    }

    [LispFunction("gf-select-in-ob")]
    public static bool gfSelectInOB(ResultBuffer args)
    {
        if (args == null)
        {
            return false;
        }

        var arguments = args.AsArray();
        // Accepts either one bare (type id childIndex) list or a list of such lists; any other
        // shape makes GetSelectionIds return null and the function return false.
        var ids = GetSelectionIds(arguments, 0, arguments.Length);
        if (ids == null)
        {
            return false;
        }

        // The ids are passed to CommonUI as a selection coming from the object browser, and state
        // is synced afterwards.
        CommonUI.OnSelectInAcad("object_browser", JToken.FromObject(new SelectActionPayload() { selectedIds = ids }));
        CommonUI.SyncStateChanges();
        return true;
    }

    [LispFunction("gf-items")]
    public static ResultBuffer gfItems(ResultBuffer args)
    {
        var ret = new ResultBuffer();
        ret.Add(new TypedValue((int)LispDataType.ListBegin));

        var state = Application.DocumentManager.MdiActiveDocument.GetDrawingState();
        var categories = state.gfState.categories;

        if (args != null)
        {
            var arguments = args.AsArray();
            // One argument filters categories by its type code, no arguments lists every category,
            // and any other count yields an empty list.
            if (arguments.Length == 1)
            {
                var category = (ElementCategoryTypeUI)(short)arguments[0].Value;
                categories = Array.FindAll(state.gfState.categories, cat => cat.type == category);
            }
            else if (arguments.Length != 0)
            {
                categories = null;
            }
        }

        if (categories != null)
        {
            foreach (var category in categories)
            {
                foreach (var item in category.items)
                {
                    // Each item appears with child index -1; a building pad is then followed by
                    // one entry per reveal, carrying that reveal's Index.
                    AddSelectionIdToResultBuffer(ret, category.type, item.id, -1);

                    if (category.type == ElementCategoryTypeUI.BuildingPad)
                    {
                        foreach (var reveal in (item as BuildingPad).reveals)
                        {
                            AddSelectionIdToResultBuffer(ret, category.type, item.id, reveal.Index);
                        }
                    }
                }
            }
        }

        ret.Add(new TypedValue((int)LispDataType.ListEnd));
        return ret;
    }

    [LispFunction("gf-dump-item")]
    public static void gfDumpItem(ResultBuffer args)
    {
        if (args == null)
        {
            return;
        }

        var arguments = args.AsArray();
        // Five values are one selection list as gfItems emits it (ListBegin, type, id, child
        // index, ListEnd), so the data sits at positions 1 to 3.
        if (arguments.Length != 5)
        {
            return;
        }

        var type = (ElementCategoryTypeUI)(short)arguments[1].Value;
        var itemId = (string)arguments[2].Value;
        var childIndex = (short)arguments[3].Value;

        var state = Application.DocumentManager.MdiActiveDocument.GetDrawingState();
        var category = Array.Find(state.gfState.categories, category => category.type == type);
        if (category == null)
        {
            return;
        }

        var item = Array.Find(category.items, item => item.id == itemId);
        if (item == null)
        {
            return;
        }

        // A child index is honoured only for building pads and only inside the reveals array; an
        // out-of-range index prints nothing rather than falling back to the pad itself.
        if (childIndex >= 0 && type == ElementCategoryTypeUI.BuildingPad)
        {
            var bp = item as BuildingPad;
            if (bp != null && childIndex < bp.reveals.Length)
            {
                // BuildingPad reveal
                var reveal = bp.reveals[childIndex];
                // Reveals are dumped through their public properties, while items in the else
                // branch are dumped through their public fields, matching how gfGetProperty reads
                // each.
                var properties = reveal.GetType().GetProperties();
                foreach (var property in properties)
                {
                    DumpPropNameAndValue(property.Name, property.GetValue(reveal));
                }
                // Length is appended from the pad's revealLengths at the same index as the reveal.
                DumpPropNameAndValue("Length", bp.revealLengths[childIndex]);
            }
        }
        else
        {
            var properties = item.GetType().GetFields();
            foreach (var property in properties)
            {
                DumpPropNameAndValue(property.Name, property.GetValue(item));
            }
        }
    }

    [LispFunction("gf-get-property")]
    public static ResultBuffer gfGetProperty(ResultBuffer args)
    {
        // A null buffer returns null; every other failure below returns an empty buffer instead.
        if (args == null)
        {
            return null;
        }

        var ret = new ResultBuffer();

        var arguments = args.AsArray();
        // Six values: the five-value selection list followed by the property name at index 5.
        if (arguments.Length != 6)
        {
            return ret;
        }

        var type = (ElementCategoryTypeUI)(short)arguments[1].Value;
        var itemId = (string)arguments[2].Value;
        var childIndex = (short)arguments[3].Value;
        var prop = (string)arguments[5].Value;

        var state = Application.DocumentManager.MdiActiveDocument.GetDrawingState();
        var category = Array.Find(state.gfState.categories, category => category.type == type);
        if (category == null)
        {
            return ret;
        }

        var item = Array.Find(category.items, item => item.id == itemId);
        if (item == null)
        {
            return ret;
        }

        if (childIndex >= 0 && type == ElementCategoryTypeUI.BuildingPad)
        {
            var bp = item as BuildingPad;
            if (bp != null && childIndex < bp.reveals.Length)
            {
                // BuildingPad reveal
                if (prop == "Length")
                {
                    // Length property is stored in BuildingPad, not in its reveals.
                    var length = bp.revealLengths[childIndex];
                    AddPropValueToResultBuffer(ret, prop, length);
                }
                else
                {
                    var reveal = bp.reveals[childIndex];
                    var property = reveal.GetType().GetProperty(prop);
                    if (property != null) 
                    { 
                        var value = property.GetValue(reveal);
                        AddPropValueToResultBuffer(ret, prop, value);
                    }
                }
            }

            // The reveal branch returns here even when the index is out of range or the property
            // is unknown, so pad fields are never read when a child index is given.
            return ret;
        }

        // Item values are public fields looked up by exact, case-sensitive name; an unknown name
        // leaves the buffer empty.
        var field = item.GetType().GetField(prop);
        if (field != null)
        {
            var value = field.GetValue(item);
            AddPropValueToResultBuffer(ret, prop, value);
        }

        return ret;
    }

    [LispFunction("gf-set-property")]
    public static bool gfSetProperty(ResultBuffer args)
    {
        if (args == null)
        {
            return false;
        }

        // Expected layout is a selection list (one triple or a list of triples) followed by
        // alternating name and value, e.g. ((2 "AB" -1)) "name" 1.5, which arrives as nine values.
        var payload = GetPayloadFromResultBuffer(args);
        if (payload == null)
        {
            return false;
        }

        // Mixed element types are refused before anything is dispatched.
        if (!CommonUI.IsSameType(payload.elementIds))
        {
            return false;
        }

        // The change is routed as a property panel multi-change, then state is synced.
        CommonUI.OnMultiChangeProperty("property_panel", JToken.FromObject(payload));
        CommonUI.SyncStateChanges();
        return true;
    }

    [LispFunction("gf-remove-item")]
    public static bool gfRemoveItem(ResultBuffer args)
    {
        if (args == null)
        {
            return false;
        }

        var arguments = args.AsArray();
        var ids = GetSelectionIds(arguments, 0, arguments.Length);
        if (ids == null)
        {
            return false;
        }

        var doc = Application.DocumentManager.MdiActiveDocument;
        using (SafeDocLock.LockDocument(doc))
        using (var t = SafeTransaction.GetTransaction(doc.Database, true))
        {
            var anyWorkDone = false;
            foreach (var id in ids)
            {
                // Each item id is read as a hexadecimal handle, so "1A2B" becomes 6699, naming the
                // property set object that stands for the item.
                var handle = new Handle(Convert.ToInt64(id.itemId, 16));
                var objectId = doc.Database.GetObjectId(false, handle, 0);
                // Handles that no longer resolve, and objects that are not property sets, are
                // skipped rather than failing the whole call.
                if (!objectId.IsValid)
                {
                    continue;
                }

                var propSet = t.GetObject(objectId, OpenMode.ForRead) as PropertySet;
                if (propSet == null)
                {
                    continue;
                }

                anyWorkDone = true;
                var entityId = propSet.ObjectAttachedTo;
                // A reveal is removed from its pad entity by index; any other item is removed by
                // detaching the property set of its tool type's definition from the entity.
                if (id.childIndex >= 0 && id.type == ElementCategoryTypeUI.BuildingPad)
                {
                    // BuildingPad reveal
                    UI.RevealDeleteMenuItem.RemoveReveal(entityId, id.childIndex);
                }
                else
                {
                    // Grading item entity
                    var entity = t.GetObject(entityId, OpenMode.ForRead);
                    var defId = GfElementPropertySetDef.GetPropertySetDefinition(doc.Database, t.Trans, id.type.ToToolType());
                    PropertyDataServices.RemovePropertySet(entity, defId);
                }
            }

            // The transaction is committed and state synced only when at least one property set
            // was found; otherwise it is disposed uncommitted and false is returned.
            if (anyWorkDone)
            {
                t.Commit();
                CommonUI.SyncStateChanges();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Color is recognised by the exact name "color", cast to Color, and returned as a list of
    /// three Int16 values such as (255 128 0). Bools become T or nil, and other values go through
    /// LispDataTypeMap. Null or unmapped values add nothing.
    /// </summary>
    private static void AddPropValueToResultBuffer(ResultBuffer ret, string prop, object value)
    {
        var type = value?.GetType();
        if (prop == "color")
        {
            var color = (Color)value;
            // list of 3 ints
            ret.Add(new TypedValue((int)LispDataType.ListBegin));
            ret.Add(new TypedValue((int)LispDataType.Int16, color.r));
            ret.Add(new TypedValue((int)LispDataType.Int16, color.g));
            ret.Add(new TypedValue((int)LispDataType.Int16, color.b));
            ret.Add(new TypedValue((int)LispDataType.ListEnd));
        }
        else if (type == typeof(bool))
        {
            // bool
            var b = (bool)value;
            ret.Add(new TypedValue(b ? (int)LispDataType.T_atom : (int)LispDataType.Nil));
        }
        else if (type != null && LispDataTypeMap.ContainsKey(type))
        {
            ret.Add(new TypedValue((int)LispDataTypeMap[type], value));
        }
    }

    /// <summary>
    /// Writes one (type id childIndex) list, the same shape GetSelectionIds reads back.
    /// </summary>
    private static void AddSelectionIdToResultBuffer(ResultBuffer ret, ElementCategoryTypeUI type, string id, int childIndex)
    {
        ret.Add(new TypedValue((int)LispDataType.ListBegin));
        ret.Add(new TypedValue((int)LispDataType.Int16, type));
        ret.Add(new TypedValue((int)LispDataType.Text, id));
        ret.Add(new TypedValue((int)LispDataType.Int16, childIndex));
        ret.Add(new TypedValue((int)LispDataType.ListEnd));
    }

    private static void AddSelectionIdToResultBuffer(ResultBuffer ret, SelectionId id)
    {
        AddSelectionIdToResultBuffer(ret, id.type, id.itemId, id.childIndex);
    }

    private static SelectionId[] GetSelectionIds(TypedValue[] arguments, int start, int end)
    {
        var argsLength = end - start;

        if (argsLength == 5) // 3 args per items + 2 array lparen and rparen markers
        {
            --start; // have to shift the lparen index so the calculation we use below is correct
            argsLength = 7; // 7 is minimum necessary to get 1 item
        }
        else if (argsLength < 7 || (argsLength - 2) % 5 != 0)
        {
            // 3 args per items + 2 array lparen and rparen markers
            return null;
        }

        // For two triples the span is 12 values, giving (12 - 2) / 5 = 2 entries, with type values
        // read at start + 2 and start + 7, each followed by its id and child index.
        var nSelectionIds = (argsLength - 2) / 5;
        var ret = new SelectionId[nSelectionIds];

        for (var i = start + 2; i < end; i += 5)
        {
            var type = (ElementCategoryTypeUI)(short)arguments[i].Value;
            var itemId = (string)arguments[i + 1].Value;
            var childIndex = (short)arguments[i + 2].Value;
            // (i - 2 - start) / 5 maps successive type positions back to slots 0, 1, 2 in order.
            ret[(i - 2 - start) / 5] = new SelectionId { type = type, itemId = itemId, childIndex = childIndex };
        }

        return ret;
    }

    private static MultiChangePropertyActionPayload GetPayloadFromResultBuffer(ResultBuffer args)
    {
        var arguments = args.AsArray();
        // Seven is the smallest valid buffer: a bare five-value triple plus one name and one
        // value.
        if (arguments.Length < 7)
        {
            return null;
        }

        if (arguments[0].TypeCode != (int)LispDataType.ListBegin)
        {
            return null;
        }

        var idListLParan = 0;
        // The id list ends at the ListEnd matching position 0; everything after it is read as name
        // and value pairs.
        var idListRParan = FindMatchingListEndPos(arguments, idListLParan);
        if (idListRParan == -1)
        {
            return null;
        }

        var ids = GetSelectionIds(arguments, idListLParan, idListRParan + 1);
        if (ids == null)
        {
            return null;
        }

        var propList = GetChanges(arguments, idListRParan + 1, arguments.Length);
        if (propList == null)
        {
            return null;
        }

        return new MultiChangePropertyActionPayload
        {
            elementIds = ids,
            propertyChanges = propList,
        };
    }

    /// <summary>
    /// Tracks nesting depth, starting at 1 for the opening marker, and returns the index where
    /// depth drops to 0. For LB LB 1 "A" -1 LE LE, depth is 2 at index 1 and reaches 0 at index 6;
    /// unbalanced input gives -1.
    /// </summary>
    private static int FindMatchingListEndPos(TypedValue[] arguments, int listStartPos)
    {
        var listBeginCount = 1;
        int len = arguments.Length;
        var i = listStartPos + 1;
        for (; i < len; ++i)
        {
            if (arguments[i].TypeCode == (short)LispDataType.ListBegin)
            {
                ++listBeginCount;
            }
            else if (arguments[i].TypeCode == (short)LispDataType.ListEnd)
            {
                --listBeginCount;
            }

            if (listBeginCount == 0)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Alternates between expecting a Text name and a value. A non-Text name, or a color value not
    /// sent as a point, rejects the whole list with null; a trailing name with no value is dropped.
    /// </summary>
    private static PropertyValue[] GetChanges(TypedValue[] arguments, int start, int end)
    {
        var ret = new List<PropertyValue>();
        var propertyName = true;
        var curProperty = string.Empty;
        for (var i = start; i < end; ++i)
        {
            if (propertyName)
            {
                if (arguments[i].TypeCode != (int)LispDataType.Text)
                {
                    return null;
                }

                curProperty = (string)arguments[i].Value;
                propertyName = false;
            }
            else
            {
                if (curProperty == "color")
                {
                    // RGB values passed as the coordinates of a 3D point
                    if (arguments[i].TypeCode != (int)LispDataType.Point3d)
                    {
                        return null;
                    }

                    // Coordinates are truncated to int, so the point (255.0 127.9 0.0) gives r
                    // 255, g 127, b 0.
                    var color = (Autodesk.AutoCAD.Geometry.Point3d)arguments[i].Value;
                    ret.Add(new PropertyValue
                    {
                        propertyName = curProperty,
                        propertyValue = new Color
                        {
                            r = (int)color.X,
                            g = (int)color.Y,
                            b = (int)color.Z,
                        },
                    });
                }
                else
                {
                    ret.Add(new PropertyValue
                    {
                        propertyName = curProperty,
                        // T and nil carry no value: they are the booleans gf-get-property gives
                        propertyValue = arguments[i].TypeCode == (short)LispDataType.T_atom ? true : arguments[i].TypeCode == (short)LispDataType.Nil ? false : arguments[i].Value,
                    });
                }

                propertyName = true;
            }
        }

        return ret.ToArray();
    }

    /// <summary>
    /// Prints one "name: value" line on the active document's command line; the name "color" is
    /// matched ignoring case and printed as (r g b).
    /// </summary>
    private static void DumpPropNameAndValue(string prop, object value)
    {
        var editor = Application.DocumentManager.MdiActiveDocument.Editor;
        if (prop.ToLower() == "color")
        {
            var color = (Color)value;
            editor.WriteMessage("\n{0}: ({1} {2} {3})", prop, color.r, color.g, color.b);
        }
        else
        {
            editor.WriteMessage("\n{0}: {1}", prop, value);
        }
    }
}
