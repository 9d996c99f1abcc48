/*
 * Fixed geometric tolerances, 0.0001 for points and 1e-8 for elevations, read through get-only
 * properties.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.Brirono
{
    public static class GfGeTolerance
    {
        private static double point = 0.0001;
        private static double elevationPoint = 1.0e-8;

        public static double Point { get { return point; } }
        public static double ElevationPoint { get { return elevationPoint; } }
    }
}
