// Stand-in for the external optimizer program that the plug-in starts with a space's URI. It reads
// the space's existing ground and grading elements and writes each element's outputs back: a
// feature line along the element's own outline (a point for point elements), at elevations taken
// from the element's properties, or else from the existing ground below it.
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GradingOptimizer
{
    public static unsafe class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: GradingOptimizer <space uri>");
                return 1;
            }
            SpaceImpl* imp = Module1.createSpaceNative(args[0]);
            if (imp == null)
            {
                Console.Error.WriteLine("cannot open space " + args[0]);
                return 2;
            }
            long handle = imp->handle;
            try
            {
                string egJson = Module1.getSurfaceNative(handle, Module1.getExistingGroundNative(handle));
                var ground = egJson == null ? null : new Ground(JObject.Parse(egJson));
                Module1.startTransactionNative(handle);
                int count = 0;
                foreach (string type in Module1.getGradingElementTypesNative(handle))
                {
                    JArray elements = JArray.Parse(Module1.getGradingElementsNative(handle, type));
                    foreach (JObject element in elements.OfType<JObject>())
                    {
                        element["outputs"] = new JArray(Optimize(element, ground));
                        count++;
                    }
                    Module1.setGradingElementsNative(handle, type, elements.ToString(Formatting.None));
                }
                if (!Module1.commitTransactionNative(handle))
                {
                    Console.Error.WriteLine("cannot write space " + args[0]);
                    return 3;
                }
                Console.WriteLine("Optimized {0} grading elements of {1}", count, Module1.getUriNative(handle));
                return 0;
            }
            finally
            {
                if (Module1.destroyObjectNative(handle))
                    Module1.destroyAllObjectsNative(handle);
                Module1.deleteSpaceImpl(imp, 1u);
            }
        }

        /// <summary>
        /// One output per element: its plan geometry (x,y pairs) lifted to x,y,z.
        /// </summary>
        private static JObject Optimize(JObject element, Ground ground)
        {
            double[] plan = element["geometry"]?.ToObject<double[]>() ?? new double[0];
            var properties = element["properties"] as JObject ?? new JObject();
            int count = plan.Length / 2;
            var geometry = new double[count * 3];
            for (int i = 0; i < count; i++)
            {
                double x = plan[i * 2], y = plan[i * 2 + 1];
                geometry[i * 3] = x;
                geometry[i * 3 + 1] = y;
                geometry[i * 3 + 2] = Elevation(properties, ground?.ElevationAt(x, y) ?? 0.0);
            }
            return new JObject
            {
                ["guid"] = Guid.NewGuid().ToString(),
                ["category"] = string.Empty,
                ["geometry"] = new JArray(geometry),
                ["overlapsWithInput"] = count > 1,
            };
        }

        /// <summary>
        /// A set Elevation wins; otherwise the ground, raised by a Height, kept within the element's
        /// bounds (MinElevation/MaxElevation, LowerBound/UpperBound).
        /// </summary>
        private static double Elevation(JObject properties, double groundZ)
        {
            double z = Number(properties, "Elevation") ?? groundZ + (Number(properties, "Height") ?? 0.0);
            z = Math.Max(z, Number(properties, "MinElevation") ?? Number(properties, "LowerBound") ?? double.MinValue);
            z = Math.Min(z, Number(properties, "MaxElevation") ?? Number(properties, "UpperBound") ?? double.MaxValue);
            return z;
        }

        private static double? Number(JObject properties, string name)
        {
            JToken value = properties.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;
            if (value != null && (value.Type == JTokenType.Float || value.Type == JTokenType.Integer))
            {
                return (double)value;
            }
            return null;
        }

        /// <summary>
        /// The existing ground: elevations inside its triangles, else at its nearest point.
        /// </summary>
        private class Ground
        {
            private readonly double[] points;
            private readonly int[] indices;

            public Ground(JObject surface)
            {
                points = surface["points"]?.ToObject<double[]>() ?? new double[0];
                indices = surface["indices"]?.ToObject<int[]>() ?? new int[0];
            }

            public double ElevationAt(double x, double y)
            {
                for (int t = 0; t + 2 < indices.Length; t += 3)
                {
                    int a = indices[t] * 3, b = indices[t + 1] * 3, c = indices[t + 2] * 3;
                    double det = (points[b + 1] - points[c + 1]) * (points[a] - points[c]) + (points[c] - points[b]) * (points[a + 1] - points[c + 1]);
                    if (Math.Abs(det) < 1e-12)
                        continue;
                    double l1 = ((points[b + 1] - points[c + 1]) * (x - points[c]) + (points[c] - points[b]) * (y - points[c + 1])) / det;
                    double l2 = ((points[c + 1] - points[a + 1]) * (x - points[c]) + (points[a] - points[c]) * (y - points[c + 1])) / det;
                    double l3 = 1 - l1 - l2;
                    if (l1 >= -1e-9 && l2 >= -1e-9 && l3 >= -1e-9)
                        return l1 * points[a + 2] + l2 * points[b + 2] + l3 * points[c + 2];
                }
                double best = double.MaxValue, z = 0.0;
                for (int p = 0; p + 2 < points.Length; p += 3)
                {
                    double d = (points[p] - x) * (points[p] - x) + (points[p + 1] - y) * (points[p + 1] - y);
                    if (d < best)
                    {
                        best = d;
                        z = points[p + 2];
                    }
                }
                return z;
            }
        }
    }
}
