/*
 * Checks that property changes made through the Lisp functions and the palette pages reach the
 * grading property sets in the drawing, and that changes mixing object types are refused. An item
 * is a Lisp list such as (101 "handle" -1): a type code, the handle of the grading property set,
 * and a child index (-1 for the element itself, 0 upward for a child such as a pad's reveal). The
 * tests use 101 for pads, 102 for ponds, 105 for pathways, 5 for zones and 1000 for zones that are
 * grading limits. The helpers turn such ids into the JSON the object browser and property panel
 * take, and Stored reads the results back from the property sets.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.Civil.Brirono;
using Autodesk.Civil.Brirono.Data;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GradingOptimization.Tests
{
    public class GradingPropertiesTests
    {
        /// <summary>The value stored in the drawing: the property of the property set with the handle (an item's id).</summary>
        private static object Stored(string item, string property)
        {
            var db = AcApp.DocumentManager.MdiActiveDocument.Database;
            using (Transaction t = db.TransactionManager.StartTransaction())
            {
                // The item's handle names the property set, not the entity, so the set is opened
                // first and the entity it is attached to is then read with the set's definition.
                var ps = (PropertySet)t.GetObject(db.GetObjectId(false, new Handle(System.Convert.ToInt64(Pages.Handle(item), 16)), 0), OpenMode.ForRead);
                return GfElementProperties.Get(t, ps.PropertySetDefinition, t.GetObject(ps.ObjectAttachedTo, OpenMode.ForRead), property);
            }
        }

        /// <summary>
        /// Returns the first item whose text starts with the prefix, such as "(105 " for the
        /// pathway; First throws if there is none.
        /// </summary>
        private static string Of(string[] items, string start) => items.First(i => i.StartsWith(start));

        /// <summary>
        /// For type 101 and handles A and B this builds
        /// {"selectedIds":[{"type":101,"itemId":"A"},{"type":101,"itemId":"B"}]}, with the type
        /// written as a bare number.
        /// </summary>
        private static string Select(string type, params string[] handles) => Pages.Js("select", "object_browser",
            "{\"selectedIds\":[" + string.Join(",", handles.Select(h => "{\"type\":" + type + ",\"itemId\":\"" + h + "\"}")) + "]}");

        /// <summary>
        /// child becomes the childIndex, where -1 changes the element itself and 0 its first child
        /// such as a reveal. changes holds one or more {"propertyName":…,"propertyValue":…} objects
        /// joined by commas.
        /// </summary>
        private static string Change(string type, string handle, int child, string changes) => Pages.Js("changeProperty", "property_panel",
            "{\"elementId\":{\"type\":" + type + ",\"itemId\":\"" + handle + "\",\"childIndex\":" + child + "},\"propertyChanges\":[" + changes + "]}");

        [Fact]
        public void PaletteShowsForOneTypeAndItsPageChangesEverySelectedObject()
        {
            string[] items = Pages.Items(HostScript.Run(Pages.PadsAndZone));
            string pad1 = Pages.Handle(items[0]), pad2 = Pages.Handle(items[1]);
            string output = HostScript.RunInDrawing(
                Select("101", pad1, pad2), "(gf-ui-visible \"property_panel\")",
                Pages.Js("multiChangeProperty", "property_panel", "{\"elementIds\":[{\"type\":101,\"itemId\":\"" + pad1 + "\"},{\"type\":101,\"itemId\":\"" + pad2
                    + "\"}],\"propertyChanges\":[{\"propertyName\":\"depth\",\"propertyValue\":2.5}]}"),
                "SELECT 17 19", "(gf-ui-visible \"property_panel\")");
            // Only the two gf-ui-visible answers are bare T or nil lines. The panel shows for two
            // pads and hides once SELECT mixes pad 17 with zone 19.
            Assert.Equal(new[] { "T", "nil" }, output.Replace("\r", "").Split('\n').Where(l => l == "T" || l == "nil"));
            // The page's "depth" is stored as DepthOfMaterial on both selected pads.
            Assert.Equal(2.5, Stored(items[0], "DepthOfMaterial"));
            Assert.Equal(2.5, Stored(items[1], "DepthOfMaterial"));
        }

        [Fact]
        public void ChangesReachTheDrawingConvertedWithColoursNamesAndReveals()
        {
            string[] items = Pages.Items(HostScript.Run(
                "PLINE 0,0 10,0 10,10 0,10 C", "LINE 0,20 30,20", "PLINE 40,0 50,0 50,10 40,10 C",
                "AeccGradingOptSetType", "BuildingPad", "17", "", "AeccGradingOptSetType", "Pathway", "18", "",
                "AeccGradingOptSetType", "Pond", "19", "", "AeccGradingOptReveal", "17", "2,0", "8,0", "", "(gf-items)"));
            // The pad is the first type-101 item, and its reveal is the 101 item with child index
            // 0 under the pad's handle. The pathway and the pond are found by their type codes.
            string pad = Of(items, "(101 "), reveal = Of(items, "(101 \"" + Pages.Handle(pad) + "\" 0)"), pathway = Of(items, "(105 "), pond = Of(items, "(102 ");
            string output = HostScript.RunInDrawing(
                "(gf-set-property '(" + pond + ") \"insideSlope\" 4.0 \"name\" \"Basin\")",
                "(gf-set-property '(" + pad + ") \"color\" (1.0 2.0 3.0))",
                Change("102", Pages.Handle(pond), -1, "{\"propertyName\":\"bermWidth\",\"propertyValue\":7.5}"),
                Change("101", Pages.Handle(pad), 0, "{\"propertyName\":\"name\",\"propertyValue\":\"R1\"},{\"propertyName\":\"color\",\"propertyValue\":{\"r\":9,\"g\":8,\"b\":7}}"),
                Select("105", Pages.Handle(pathway)),
                Pages.Js("changeColor", "property_panel", "{\"id\":\"leftSideColor\",\"color\":{\"r\":10,\"g\":20,\"b\":30},\"mixed\":false}"),
                "(gf-get-property '" + pond + " \"name\")",
                "(gf-get-property '" + reveal + " \"Name\")",
                "(gf-dump-item '" + reveal + ")");
            // An inside slope entered as 4.0 is stored as its reciprocal, 1 / 4.0 = 0.25, while
            // the berm width keeps its 7.5.
            Assert.Equal(0.25, Stored(pond, "InsideSlope"));
            Assert.Equal(7.5, Stored(pond, "BermWidth"));
            Assert.Contains("\"Basin\"\n", output.Replace("\r", ""));
            Assert.Contains("\"R1\"\n", output.Replace("\r", ""));
            // The reveal's name and colour come from the panel change with childIndex 0, and the
            // dump lists the colour as the 9 8 7 it was given.
            Assert.Contains("Color: (9 8 7)", output);
            // The pathway's left-side colour set through changeColor is stored in the form
            // Color.encodeColor gives for 10, 20, 30.
            Assert.Equal(Color.encodeColor(10, 20, 30), Stored(pathway, "LeftColor"));
            // The colour set on the pad through Lisp lands on entity 17 itself.
            using (Transaction t = AcApp.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
            {
                var entity = (Entity)t.GetObject(AcApp.DocumentManager.MdiActiveDocument.Database.GetObjectId(false, new Handle(0x17), 0), OpenMode.ForRead);
                // Casting R to int makes the array int[], so G and B widen and the array compares
                // with { 1, 2, 3 }.
                Assert.Equal(new[] { 1, 2, 3 }, new[] { (int)entity.Color.ColorValue.R, entity.Color.ColorValue.G, entity.Color.ColorValue.B });
            }
        }

        [Fact]
        public void SlopeTypesAndGradingLimitsOfZones()
        {
            string[] items = Pages.Items(HostScript.Run(
                "PLINE 0,0 10,0 10,10 0,10 C", "PLINE 20,0 30,0 30,10 20,10 C", "AeccGradingOptSetType", "Zone", "17 18", "", "(gf-items)"));
            string output = HostScript.RunInDrawing(
                "(gf-set-property '(" + items[0] + ") \"relaxSlopes\" T \"slopeOverride\" nil)",
                Change("5", Pages.Handle(items[1]), -1, "{\"propertyName\":\"relaxSlopes\",\"propertyValue\":false},{\"propertyName\":\"slopeOverride\",\"propertyValue\":true}"),
                "(gf-set-property '(" + items[1] + ") \"gradingLimit\" T)", "(gf-items)");
            // relaxSlopes on with no override gives NoSlope; relaxSlopes off with the override on
            // gives Customize.
            Assert.Equal("NoSlope", Stored(items[0], "SlopeType"));
            Assert.Equal("Customize", Stored(items[1], "SlopeType"));
            Assert.Equal(true, Stored(items[1], "GradingLimit"));
            // Once it is a grading limit, the zone is listed with type code 1000 instead of 5,
            // under the same handle.
            Assert.Contains("(1000 \"" + Pages.Handle(items[1]) + "\" -1)", Pages.Items(output));
            // One below the lowest grading limit (none: 0), which the zone's own -2 is not.
            Assert.Equal(-1, Stored(items[1], "Priority"));
        }

        [Fact]
        public void ChangesToObjectsOfAnotherTypeAreRefused()
        {
            string[] items = Pages.Items(HostScript.Run(Pages.PadsAndZone));
            // Setting a name on a pad and a zone together is answered with nil. A change sent with
            // the zone type code to a pad's handle does not reach the pad, so it keeps its own
            // name.
            string output = HostScript.RunInDrawing(
                "(gf-set-property '(" + items[0] + " " + items[2] + ") \"name\" \"Mixed\")",
                Change("5", Pages.Handle(items[0]), -1, "{\"propertyName\":\"name\",\"propertyValue\":\"Wrong\"}"),
                "(gf-get-property '" + items[0] + " \"name\")");
            Assert.Contains("\nnil\n", output.Replace("\r", ""));
            Assert.Contains("\"Building Pad - 1\"", output);
        }

        [Fact]
        public void APadAndOneOfItsRevealsAreNotOfTheSameType()
        {
            SelectionId Id(ElementCategoryTypeUI type, string id, int child = -1) => new SelectionId { type = type, itemId = id, childIndex = child };
            // Both ids share the type and item id 1A and differ only in the child index, -1 for
            // the pad and 0 for its reveal; that alone makes them different types.
            Assert.False(CommonUI.IsSameType(new[] { Id(ElementCategoryTypeUI.BuildingPad, "1A"), Id(ElementCategoryTypeUI.BuildingPad, "1A", 0) }));
        }
    }
}
