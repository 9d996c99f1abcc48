/*
 * Gives each of the zone tool's property DispIds a named integer constant, one constant per
 * property and one value each, so callers can refer to a property by name rather than by a bare
 * number.
 */
namespace Autodesk.Civil.Brirono
{
    /// <summary>
    /// DispIds of the zone tool's properties; the same values as IZoneTool's propid constants.
    /// </summary>
    internal static class Dispatch
    {
        /// <summary>
        /// Numbering starts at 2 and rises by one up to 15; no constant here takes 0 or 1.
        /// </summary>
        public const int SlopeType = 2;
        public const int MinSlope = 3;
        public const int MaxSlope = 4;
        public const int AlignedSurface = 5;
        public const int ExclusiveDrainage = 6;
        public const int MinimumZoneInclination = 7;
        public const int InclinationDirection = 8;
        public const int DepthOfMaterial = 9;
        public const int Breakline = 10;
        public const int GradingLimit = 11;
        public const int BalanceCutAndFill = 12;
        public const int MinimizeEarthwork = 13;
        public const int SmoothSurface = 14;
        public const int HideDrainageElement = 15;
    }
}
