/*
 * Gathers the optimized outputs of grading elements from a Space and turns them into source items:
 * feature lines for the linear tool types and single points for the point tool types.
 * FeatureLineDataSource adds every output polyline to an OverlapResolver and resolves once. It
 * then reads back the resolved pieces using the same running index it used when adding them. Input
 * element geometry is lifted to 3D and loaded into a GridPointSpace, so each resolved vertex can
 * be flagged by whether it is found among the input vertices. The resolver is kept afterwards so
 * OverlapWith can test other polylines against the result.
 */
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.Brirono.Data;

namespace Autodesk.Civil.Brirono
{
    /// <summary>
    /// Common identity of a result item: the source element's name and reference id, plus the
    /// output's guid.
    /// </summary>
    public class ResultSourceItem
    {
        public ResultSourceItem(string referenceName, string referenceId, string guid)
        {
            ReferenceName = referenceName;
            ReferenceId = referenceId;
            Guid = guid;
        }

        public string ReferenceName { get; set; }
        public string ReferenceId { get; set; }
        public string Guid { get; set; }
    }

    /// <summary>
    /// SubPolylines and FlagsCollection are parallel: entry k of FlagsCollection holds one integer
    /// per point of SubPolylines[k], 1 where that point matched an input vertex and 0 otherwise.
    /// </summary>
    public class FeatureLineSourceItem : ResultSourceItem
    {
        public FeatureLineSourceItem(string referenceName, string referenceId, string guid, 
            string category, 
            Point3dCollection[] subPolylines, 
            IntegerCollection[] falgsCollections) :
            base(referenceName, referenceId, guid)
        {
            Category = category;
            SubPolylines = subPolylines;
            FlagsCollection = falgsCollections;
        }

        public string Category { get; set; } 
        public Point3dCollection[] SubPolylines { get; set; }
        public IntegerCollection[] FlagsCollection { get; set; } 
    }

    public class FeatureLineDataSource
    {
        /// <summary>
        /// Array order fixes the order in which outputs are added to the overlap resolver, and so
        /// the resolver index each output receives.
        /// </summary>
        private static ToolType[] PriorityTypes =
        {
            ToolType.BuildingPad,
            ToolType.Pathway,
            ToolType.Pond,
            ToolType.RetainingWall,
            ToolType.Curb,

            ToolType.Zone,
            ToolType.ExclusionZone,

            ToolType.AlignedEdge,
            ToolType.BendLine,
            ToolType.DrainLine,
            ToolType.RidgeLine,
        };

        private readonly OverlapResolver overlapResolver;
        private readonly FeatureLineSourceItem[] items;
        private readonly int featureLineCount;

        public FeatureLineDataSource(Space space)
        {
            // Flattened x,y,z coordinates of each element's input geometry, one array per element
            // that has outputs.
            List<double[]> input2ds = new();
            overlapResolver = new OverlapResolver();

            // Maps the resolver index of an element's first output to that element; the sorted
            // keys keep the item list in the order the outputs were added.
            SortedDictionary<int, GradingElementInfo> inputOutputs = new();
            int index = 0;
            foreach (ToolType toolType in PriorityTypes)
            {
                string gName = toolType.GetGlobName();
                GradingElementInfo[] gElements = space.getGradingElements(gName);
                // Zone elements alone are reordered with PriorityComparer before their outputs are
                // indexed.
                if (toolType == ToolType.Zone)
                {
                    PriorityComparer comparer = new(false);
                    Array.Sort(gElements, comparer);
                }
                foreach (GradingElementInfo gElement in gElements)
                {
                    // An element without outputs contributes neither input geometry nor resolver
                    // lines.
                    if (gElement.outputs == null)
                    {
                        continue;
                    }

                    input2ds.Add(To3d(gElement.geometry));
                    // Example: an element with 2 outputs added at index 0 is stored under key 0,
                    // and its outputs take indices 0 and 1; a following element with 3 outputs is
                    // stored under key 2 and takes 2, 3 and 4.
                    inputOutputs[index] = gElement;
                    for (int i = 0, onlen = gElement.outputs.Length; i < onlen; i++)
                    {
                        OptimizationOutput output = gElement.outputs[i];
                        overlapResolver.AddPolyline(output.geometry);
                        index++;
                    }
                }
            }

            // Resolution runs after every polyline is added and before GetResolvedLines is called
            // below.
            overlapResolver.Resolve();

            GridPointSpace gPointSpace = new GridPointSpace();
            // Each input vertex is registered with a payload of -1 so that Get can find it by
            // position later.
            gPointSpace.InitSpace(input2ds);
            foreach (double[] coords in input2ds)
            {
                int polylineLen = coords.Length / 3;
                for (int index1 = 0; index1 < polylineLen; index1++)
                {
                    gPointSpace.AddOrGet(new Point3d(coords[index1 * 3], coords[index1 * 3 + 1], coords[index1 * 3 + 2]), -1);
                }
            }

            List<FeatureLineSourceItem> result = new();
            foreach (KeyValuePair<int, GradingElementInfo> pair in inputOutputs)
            {
                var gElement = pair.Value;
                int outputindex = pair.Key;
                for (int i = 0, onlen = gElement.outputs.Length; i < onlen; i++)
                {
                    OptimizationOutput output = gElement.outputs[i];

                    // outputindex is the key recorded for the element, so adding i reaches the
                    // resolver index of its i-th output.
                    var lines = overlapResolver.GetResolvedLines(outputindex + i);
                    // An output whose resolved lines are missing or empty yields no item.
                    if (lines == null || lines.Count == 0)
                    {
                        continue;
                    }

                    List<IntegerCollection> flags = new();

                    foreach (var line in lines)
                    {
                        IntegerCollection integers = new IntegerCollection(line.Count);
                        foreach (Point3d point in line)
                        {
                            // Only outputs marked as overlapping their input get per-point
                            // matches; every point of any other output is flagged 0.
                            if (output.overlapsWithInput)
                            {
                                var cp = gPointSpace.Get(point);
                                integers.Add(cp is null ? 0 : 1);
                            }
                            else
                            {
                                integers.Add(0);
                            }
                        }
                        
                        flags.Add(integers);
                    }

                    result.Add(new FeatureLineSourceItem(
                        gElement.name, gElement.referenceId, output.guid,
                        output.category,
                        lines.ToArray(), flags.ToArray()));
                }
            }

            items = result.ToArray();

            // Counts resolved sub-polylines across all items, so one item split into three pieces
            // adds 3.
            featureLineCount = 0;
            foreach (FeatureLineSourceItem item in items)
            {
                featureLineCount += item.SubPolylines.Length;
            }
        }

        public bool OverlapWith(Point3dCollection polyline)
        {
            // Check if the polyline overlaps with any of the resolved lines.
            return overlapResolver.OverlapWith(polyline);
        }

        /// <summary>
        /// Turns interleaved x,y pairs into x,y,0 triples; for example [1,2,3,4] becomes
        /// [1,2,0,3,4,0], and a trailing odd value is dropped by the integer division.
        /// </summary>
        private double[] To3d(double[] coords2d)
        {
            List<double> result = new();
            int coord2dcount = coords2d.Length / 2;
            for (int i = 0;i < coord2dcount; i++)
            {
                result.Add(coords2d[i * 2]);
                result.Add(coords2d[i * 2 + 1]);
                result.Add(0);
            }
            return result.ToArray();
        }

        public int FeatureLineCount => featureLineCount;
        public FeatureLineSourceItem[] Items => items;
    }

    public class PointSourceItem : ResultSourceItem
    {
        public PointSourceItem(string referenceName, string referenceId, string guid, Point3d point) :
            base(referenceName, referenceId, guid)
        {
            Point = point;
        }

        public Point3d Point { get; set; }
    }

    public class PointDataSource
    {
        private static ToolType[] pointOutputTypes = { ToolType.LowPoint, ToolType.BoundedPoint };

        private readonly PointSourceItem[] items;

        public PointDataSource(Space space)
        {
            List<PointSourceItem> result = new();
            foreach (ToolType outputType in pointOutputTypes)
            {
                string gName = outputType.GetGlobName();
                GradingElementInfo[] gElements = space.getGradingElements(gName);
                foreach (GradingElementInfo gElement in gElements)
                {
                    if (gElement.outputs == null)
                    {
                        continue;
                    }

                    for (int i = 0, onlen = gElement.outputs.Length; i < onlen; i++)
                    {
                        OptimizationOutput output = gElement.outputs[i];
                        // Only outputs whose geometry holds exactly three values become points;
                        // any other output of these types is ignored.
                        if (output.geometry.Length == 3)
                        {
                            var point = new Point3d(output.geometry);
                            result.Add(new PointSourceItem(gElement.name, gElement.referenceId, output.guid, point));
                        }
                    }
                }
            }

            items = result.ToArray();
        }

        public int PointCount => items.Length;
        public PointSourceItem[] Items => items;
    }
}
