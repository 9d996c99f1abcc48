/*
 * Shared value types, result containers and a disposable wrapper around a native space object.
 * Color converts between three channel values and one packed int whose lowest byte holds red.
 * OptimizationOutput, GradingElementInfo and RangeSettings only hold public fields, with
 * GradingElementInfo nesting an array of outputs and a string-keyed property bag. Space keeps a
 * pointer to a native SpaceImpl block, passes the long stored at its start to every native call,
 * and frees the block in ReleaseNative whether Dispose or the finalizer gets there first.
 * PropNames and PropValues supply string constants that PropNames.same matches without regard to
 * case.
 */
using System;

namespace Autodesk.Civil.Brirono
{
    public struct Color
    {
        public int r;
        public int g;
        public int b;
        /// <summary>
        /// Red goes in bits 0 to 7, green in 8 to 15 and blue in 16 to 23; for example r 0x12, g
        /// 0x34, b 0x56 becomes (0x5634 &lt;&lt; 8) | 0x12 = 0x563412.
        /// </summary>
        public static int encodeColor(byte r, byte g, byte b)
        {
            return (b << 8 | g) << 8 | r;
        }
        /// <summary>
        /// Reverses encodeColor by masking each byte back out, so 0x563412 gives r 0x12, g 0x34, b
        /// 0x56; bits above 23 are dropped and every channel ends up between 0 and 255.
        /// </summary>
        public static Color decodeColor(int color)
        {
            Color c = new Color();
            c.r = color & 0xff;
            c.g = (color >> 8) & 0xff;
            c.b = (color >> 16) & 0xff;
            return c;
        }
    }

    public class OptimizationOutput
    {
        public string guid;
        public string category;
        public double[] geometry;
        public bool overlapsWithInput;
    }

    public class GradingElementInfo
    {
        public string name;
        public string referenceId;
        public Color color;
        public double[] geometry;

        public OptimizationOutput[] outputs;

        /// <summary>
        /// Values are stored as object, so a reader must cast each one to the type it expects.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, object> properties;
    }

    public class RangeSettings
    {
        public Color color;
        public double lowerBound;
        public double upperBound;
    }

    public partial class Space : IDisposable
    {
        string m_uri;
        /// <summary>
        /// Points to native memory whose first eight bytes are read as a long handle, and it
        /// becomes null once ReleaseNative has freed the block.
        /// </summary>
        unsafe private SpaceImpl* m_imp = default;

        /// <summary>
        /// Passes the handle to the native transaction call and returns its result; m_imp must
        /// still be set, so this must not be called after Dispose.
        /// </summary>
        public bool startTransaction()
        {
            unsafe
            {
                return Module1.startTransactionNative(*(long*)m_imp);
            }
        }

        public bool commitTransaction()
        {
            unsafe
            {
                return Module1.commitTransactionNative(*(long*)m_imp);
            }
        }

        #region Disposable Interface
        /// <summary>
        /// The disposing flag is ignored, so an explicit Dispose and the finalizer both take the
        /// same native release path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            ReleaseNative();
        }
        private void ReleaseNative()
        {
            unsafe
            {
                SpaceImpl* imp = m_imp;
                // Returning early here makes a second Dispose, or a finalizer run after Dispose,
                // do nothing.
                if (imp == null)
                    return;
                long handle = *(long*)imp;
                // The bulk destroy runs only when the handle is non-zero and destroyObjectNative
                // reports success; the handle is read again through m_imp, which still equals imp
                // at this point.
                if (handle != 0 && Module1.destroyObjectNative(handle))
                    Module1.destroyAllObjectsNative(*(long*)m_imp);
                // Frees the SpaceImpl block itself, whatever the handle checks decided, and
                // clearing m_imp afterwards keeps any later release from touching the freed
                // memory.
                Module1.deleteSpaceImpl(imp, 1u);
                m_imp = null;
            }
        }
        ~Space()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            // After the native side is released, suppressing finalization stops the finalizer from
            // running the release a second time.
            GC.SuppressFinalize(this);
            // Keeps the object reachable until Dispose has finished, so the finalizer cannot start
            // while the release is still running.
            GC.KeepAlive(this);
        }
        #endregion
    }

    public class PropNames       
    {
        public static String OrientationAngle = "OrientationAngle";
        public static String LowerBound = "LowerBound";
        public static String UpperBound = "UpperBound";
        public static String DiamondShaped = "DiamondShaped";
        public static String MinOffset = "MinOffset";
        public static String MaxOffset = "MaxOffset";
        public static String Width = "Width";
        public static String Height = "Height";
        public static String SlopeType = "SlopeType";
        public static String MinSlope = "MinSlope";
        public static String MaxSlope = "MaxSlope";
        public static String ExclusiveDrainage = "ExclusiveDrainage";
        public static String HideDrainageElement = "HideDrainageElement";
        public static String MinimumZoneInclination = "MinimumZoneInclination";
        public static String InclinationDirection = "InclinationDirection";
        public static String GradingLimit = "GradingLimit";
        public static String AlignedSurface = "AlignedSurface";
        public static String BalanceCutAndFill = "BalanceCutAndFill";
        public static String MinimizeEarthwork = "MinimizeEarthwork";
        public static String SmoothSurface = "SmoothSurface";
        public static String Breakline = "Breakline";
        public static String DepthOfMaterial = "DepthOfMaterial";
        public static String DrainAway = "DrainAway";
        public static String Priority = "Priority";
        public static String PondType = "PondType";
        public static String MinStorageVolume = "MinStorageVolume";
        public static String MaxStorageDepth = "MaxStorageDepth";
        public static String AllowBoundaryChange = "AllowBoundaryChange";
        public static String BermWidth = "BermWidth";
        public static String Freeboard = "Freeboard";
        public static String InsideSlope = "InsideSlope";
        public static String SafetyBenchToggle = "SafetyBenchToggle";
        public static String SafetyBenchDepth = "SafetyBenchDepth";
        public static String SafetyBenchWidth = "SafetyBenchWidth";
        public static String SafetyBenchSlope = "SafetyBenchSlope";
        public static String PermanentWater = "PermanentWater";
        public static String AquaticBenchWidth = "AquaticBenchWidth";
        public static String AquaticBenchSlope = "AquaticBenchSlope";
        public static String Elevation = "Elevation";
        public static String MinElevation = "MinElevation";
        public static String MaxElevation = "MaxElevation";
        public static String LevelGradingWithPad = "LevelGradingWithPad";
        public static String Reveals = "Reveals";
        public static String MaxHeight = "MaxHeight";
        public static String MinHeight = "MinHeight";
        public static String Reverse = "Reverse";
        public static String LeftCrossSlope = "LeftCrossSlope";
        public static String RightCrossSlope = "RightCrossSlope";
        public static String LeftWidth = "LeftWidth";
        public static String RightWidth = "RightWidth";
        public static String LeftColor = "LeftColor";
        public static String RightColor = "RightColor";
        public static String LeftSide = "LeftSide";
        public static String RightSide = "RightSide";
        public static String SymmetricChange = "SymmetricChange";
        public static String Curbs = "Curbs";
        public static String ProfileOptimization = "ProfileOptimization";
        public static String PVIFrequency = "PVIFrequency";
        public static String KValueForCrestCurves = "KValueForCrestCurves";
        public static String KValueForSagCurves = "KValueForSagCurves";
        public static String MinPVIDistance = "MinPVIDistance";

        /// <summary>
        /// Uses invariant culture and ignores case, so "width" and "WIDTH" both match Width; name1
        /// must not be null, while a null name2 just gives false.
        /// </summary>
        public static bool same(String name1, String name2)
        {
            return name1.Equals(name2, StringComparison.InvariantCultureIgnoreCase);
        }
    }

    /// <summary>
    /// String values to use alongside the PropNames keys; compare them with PropNames.same when
    /// case may differ.
    /// </summary>
    public class PropValues             
    {
        public static String PondTypeDry = "Dry";
        public static String PondTypeWet = "Wet";
        public static String NoSlopeConstraint = "NoSlope";
        public static String UseGlobalConstraint = "UseGlobal";
        public static String CustomizeConstraint = "Customize";
    }
}
