/*
 * Checks the pieces the optimizer round trips rely on. These are splitting feature points into PIs
 * and elevation points, cutting overlapping lines by priority, finding grid points again in plan,
 * SHA-1 hashing, and how saved results keep name prefixes and styles apart. Points and Xs turn
 * flat x,y,z triples into a Point3dCollection and back into "x,y,z" text for comparison. The last
 * test reuses Drawing, Optimize, Finish and InDrawing from the other part of the class.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.Brirono;
using Autodesk.Civil.DatabaseServices;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GradingOptimization.Tests
{
    /// <summary>The rules jobs 16-18 rest on.</summary>
    public partial class OptimizerRoundTripTests
    {
        /// <summary>
        /// The values are read three at a time, so the count must be a multiple of three or
        /// indexing throws.
        /// </summary>
        private static Point3dCollection Points(params double[] xyz)
        {
            var points = new Point3dCollection();
            for (int i = 0; i < xyz.Length; i += 3)
                points.Add(new Point3d(xyz[i], xyz[i + 1], xyz[i + 2]));
            return points;
        }

        private static string Xs(Point3dCollection points) => string.Join(" ", points.Cast<Point3d>().Select(p => p.X + "," + p.Y + "," + p.Z));

        /// <summary>
        /// Flags may be null; grade and length go into FeatureWeedData, and Divide must run before
        /// the point lists are read.
        /// </summary>
        private static FeaturePointsProcessor Divide(Point3dCollection points, IntegerCollection flags, double grade, double length)
        {
            var processor = new FeaturePointsProcessor(points, flags, new FeatureWeedData(grade, length));
            processor.Divide();
            return processor;
        }

        [Fact]
        public void FeaturePointsProcessor_DividesIntoPIsAndElevationPoints_WeedsByGradeAndLength()
        {
            // A plan corner is a PI; a point on the plan line between PIs is an elevation point.
            var p = Divide(Points(0, 0, 0, 5, 0, 2, 10, 0, 0, 10, 10, 0), null, 0, 0);
            Assert.Equal("0,0,0 10,0,0 10,10,0", Xs(p.PIPoints));
            Assert.Equal("5,0,2", Xs(p.ElevationPoints));
            // Bit 0 of a flag makes the point a PI.
            p = Divide(Points(0, 0, 0, 5, 0, 2, 10, 0, 0), new IntegerCollection { 0, 1, 0 }, 0, 0);
            Assert.Equal("0,0,0 5,0,2 10,0,0", Xs(p.PIPoints));
            // Grade: a change of slope above the grade keeps the point (0.1 to 0.3), a steady slope does not.
            p = Divide(Points(0, 0, 0, 10, 0, 1, 20, 0, 4, 30, 0, 7), null, 0.15, 0);
            Assert.Equal("0,0,0 30,0,7", Xs(p.PIPoints));
            Assert.Equal("10,0,1", Xs(p.ElevationPoints));
            Assert.Empty(Divide(Points(0, 0, 0, 10, 0, 1, 20, 0, 4, 30, 0, 7), null, 0.25, 0).ElevationPoints.Cast<Point3d>());
            // Length: a point is kept where the span from the last kept point to the next one exceeds the length.
            Assert.Equal("2,0,0", Xs(Divide(Points(0, 0, 0, 1, 0, 0, 2, 0, 0, 3, 0, 0, 4, 0, 0), null, 0, 2.5).ElevationPoints));
            Assert.Equal("1,0,0 2,0,0 3,0,0", Xs(Divide(Points(0, 0, 0, 1, 0, 0, 2, 0, 0, 3, 0, 0, 4, 0, 0), null, 0, 0).ElevationPoints));
        }

        [Fact]
        public void OverlapResolver_CutsWhatLinesOfHigherPriorityCover()
        {
            var resolver = new OverlapResolver();
            resolver.AddPolyline(new double[] { 0, 0, 0, 10, 0, 0 });
            resolver.AddPolyline(new double[] { 5, 0, 1, 15, 0, 1, 15, 5, 1 });
            resolver.AddPolyline(new double[] { -5, 0, 2, 20, 0, 2 });
            resolver.Resolve();
            Assert.Equal("0,0,0 10,0,0", Xs(resolver.GetResolvedLines(0).Single()));
            Assert.Equal("10,0,1 15,0,1 15,5,1", Xs(resolver.GetResolvedLines(1).Single()));
            Assert.Equal(new[] { "-5,0,2 0,0,2", "15,0,2 20,0,2" }, resolver.GetResolvedLines(2).Select(Xs));
            // Asking for an index past the lines added gives null.
            Assert.Null(resolver.GetResolvedLines(3));
            Assert.True(resolver.OverlapWith(Points(2, 0, 9, 3, 0, 9)));
            Assert.False(resolver.OverlapWith(Points(2, 1, 0, 3, 1, 0)));
        }

        [Fact]
        public void GridPointSpace_FindsPointsAgainWithinTheToleranceInPlan()
        {
            var space = new GridPointSpace();
            // The space is set up from one six-number array running from (0,0,0) to (100,100,0).
            space.InitSpace(new List<double[]> { new double[] { 0, 0, 0, 100, 100, 0 } });
            GridPoint kept = space.AddOrGet(new Point3d(10, 10, 0), 5);
            // 0.00005 away in X with a different Z still finds the same point, while 0.001 away
            // finds none. The plan tolerance therefore lies between those distances, and a miss
            // adds a new point with the tag given.
            Assert.Same(kept, space.AddOrGet(new Point3d(10.00005, 10, 3), 7));
            Assert.Same(kept, space.Get(new Point3d(10, 9.99995, 0)));
            Assert.Null(space.Get(new Point3d(10.001, 10, 0)));
            Assert.Equal(7, space.AddOrGet(new Point3d(10.001, 10, 0), 7).Tag);
        }

        [Fact]
        public void GenerateSHA1_IsTheHexOfTheUtf8Text()
        {
            // The expected value is the SHA-1 of "abc" written as lowercase hex.
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", BrironoController.GenerateSHA1("abc"));
        }

        [Fact]
        public void OutputHashesKeepEachPrefixApart_FeatureOptionsPruneGonePrefixesAndStyles()
        {
            string surface = Drawing();
            string group = "\"saveTo\":0,\"newPointGroupName\":\"P\"";
            // Each save makes three siteless lines under its own prefix, "A " and then "B ", so
            // six exist afterwards.
            HostScript.RunInDrawing(Optimize(surface).Concat(new[] { "WAIT", Finish("\"saveTo\":0,\"newNamePrefix\":\"A \"", group) }).ToArray());
            HostScript.RunInDrawing("AeccGradingOpt", "", "WAIT", Finish("\"saveTo\":0,\"newNamePrefix\":\"B \"", group));
            string[] Names() => InDrawing((t, c) => c.GetSitelessFeatureLineIds().Cast<ObjectId>().Select(id => ((FeatureLine)t.GetObject(id, OpenMode.ForRead)).Name).OrderBy(n => n).ToArray());
            string[] names = Names();
            Assert.Equal(6, names.Length);
            // Updating "A " replaces its own lines only (their hashes include the prefix); the style picked is remembered.
            var db = AcApp.DocumentManager.MdiActiveDocument.Database;
            using (Transaction t = db.TransactionManager.StartTransaction())
            {
                // The style has to exist before the next save can pick it.
                CivilDocument.GetCivilDocument(db).Styles.FeatureLineStyles.Add("Hidden");
                t.Commit();
            }
            HostScript.RunInDrawing("AeccGradingOpt", "", "WAIT",
                Finish("\"saveTo\":1,\"namePrefixes\":{\"items\":[\"A \",\"B \"],\"selectedIndex\":0}", group, "Hidden"));
            // The same six names show that only the "A " lines were replaced and the "B " ones
            // left as they were.
            Assert.Equal(names, Names());

            // Lines of "B " gone, remembered style gone: the dialog no longer offers them.
            using (Transaction t = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in CivilDocument.GetCivilDocument(db).GetSitelessFeatureLineIds())
                    if (((FeatureLine)t.GetObject(id, OpenMode.ForRead)).Name.StartsWith("B "))
                        t.GetObject(id, OpenMode.ForWrite).Erase();
                t.Commit();
            }
            // Opens the dialog, asks for its options and cancels, so nothing is saved.
            string Options() => HostScript.RunInDrawing("AeccGradingOpt", "", "WAIT", Js("result_options", "getResultOptions", "null"), Js("result_options", "cancel", "null"));
            Assert.Contains("\"namePrefixes\":{\"items\":[\"A \"],\"selectedIndex\":0", Options());
            // The style from the last save is offered as selected, at index 1.
            Assert.Contains("\"featureLineStyles\":{\"items\":[\"Standard\",\"Hidden\"],\"selectedIndex\":1", Options());
            using (Transaction t = db.TransactionManager.StartTransaction())
            {
                t.GetObject(CivilDocument.GetCivilDocument(db).Styles.FeatureLineStyles["Hidden"], OpenMode.ForWrite).Erase();
                t.Commit();
            }
            // Once the remembered style is erased, the list falls back to Standard alone.
            Assert.Contains("\"featureLineStyles\":{\"items\":[\"Standard\"],\"selectedIndex\":0", Options());
        }
    }
}
