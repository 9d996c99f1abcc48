/*
 * Wraps a native space object behind a managed Space. The static methods create or open a space,
 * register schema paths and remove spaces by URI, passing strings straight to Module1. Each
 * instance method reads a handle from the native object and hands it to a matching native call.
 * Model settings and grading elements cross that boundary as JSON text written and read by
 * Json.NET. Surfaces come back as SurfaceInfo values carrying the guid the native side returned.
 * Instance calls rely on m_imp being a live native pointer, which CreateSpace sets only after a
 * non-null result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Civil.Brirono
{
    /// <summary>
    /// A surface of a space; guid is null when there is no such surface.
    /// </summary>
    public class SurfaceInfo
    {
        /// <summary>
        /// Taken as is from the native call's return; existingGround sets only guid and leaves name
        /// null.
        /// </summary>
        public string guid;
        public string name;
    }

    /// <summary>
    /// The optimization settings of a drawing, one field per model key of GfModelData.
    /// </summary>
    public class ModelSettings
    {
        public bool fixBorder;
        public bool gradingZoneOnly;
        public double minSlope;
        /// <summary>
        /// The only field with an initializer; every other setting starts at zero, false or null
        /// unless the caller sets it.
        /// </summary>
        public double maxSlope = 0.33;
        public double volumeConstraint;
        public double tolerance;
        public bool refineSurface;
        public int meshQuality;
        public double maxMeshSize;
        public string objectives;
        public double gradeChange;
        public bool minimizeEarthwork;
        public bool cutFillBalance;
        public int maxIterationCount;
        public double contourInterval;
        public double contourBaseElevation;
        public string advancedSettings;
        public RangeSettings[] slopeRangeSettings;
    }

    public partial class Space
    {
        /// <summary>
        /// Opens the space at a URI, or the space of that name, creating it when missing; null on
        /// failure.
        /// </summary>
        public static Space CreateSpace(string nameOrUri)
        {
            unsafe
            {
                // A null native pointer means the create or open failed and is reported to the
                // caller as a null Space.
                SpaceImpl* imp = Module1.createSpaceNative(nameOrUri);
                if (imp == null)
                    return null;
                // Caches the URI once, using the same first-long handle that the Handle property
                // reads.
                return new Space { m_imp = imp, m_uri = Module1.getUriNative(*(long*)imp) };
            }
        }

        public static bool RegisterSchemaPath(string path)
        {
            return Module1.registerSchemaPathNative(path);
        }

        public static bool RemoveSpace(string uri)
        {
            return Module1.removeSpaceNative(uri);
        }

        public string getUri()
        {
            return m_uri;
        }

        public SurfaceInfo existingGround()
        {
            return new SurfaceInfo { guid = Module1.getExistingGroundNative(Handle) };
        }

        public SurfaceInfo addSurface(string name, double[] points, int[] indices, int[] nbrs, bool[] visibilities, bool[] edgeLockFlags)
        {
            return new SurfaceInfo { guid = Module1.addSurfaceNative(Handle, name, points, indices, nbrs, visibilities, edgeLockFlags), name = name };
        }

        public bool setExistingGround(string guid)
        {
            return Module1.setExistingGroundNative(Handle, guid);
        }

        public bool updateExistingGround(double[] points, int[] indices, int[] nbrs, bool[] visibilities, bool[] edgeLockFlags)
        {
            return Module1.updateExistingGroundNative(Handle, points, indices, nbrs, visibilities, edgeLockFlags);
        }

        public bool setModelSettings(ModelSettings settings)
        {
            // A null settings object returns false with no native call; otherwise the field names
            // become the JSON keys.
            return settings != null && Module1.setModelSettingsNative(Handle, JsonConvert.SerializeObject(settings));
        }

        public bool setGradingElements(string type, GradingElementInfo[] elements)
        {
            // Null elements are sent as an empty JSON array, so the native side always receives an
            // array.
            return Module1.setGradingElementsNative(Handle, type, JsonConvert.SerializeObject(elements ?? new GradingElementInfo[0]));
        }

        /// <summary>
        /// The elements of a type, empty when there are none. Whole numbers among the properties
        /// come back as int, as they were stored.
        /// </summary>
        public GradingElementInfo[] getGradingElements(string type)
        {
            string json = Module1.getGradingElementsNative(Handle, type);
            GradingElementInfo[] elements = json == null ? null : JsonConvert.DeserializeObject<GradingElementInfo[]>(json);
            foreach (GradingElementInfo element in elements ?? new GradingElementInfo[0])
            {
                // Iterates over a copied array so that writing values back into properties does
                // not change the collection being enumerated.
                foreach (KeyValuePair<string, object> pair in element.properties?.ToArray() ?? new KeyValuePair<string, object>[0])
                {
                    // Json.NET reads whole numbers in object-typed values as long; in-range ones
                    // are narrowed, so 5L becomes 5 while 3000000000L stays long.
                    if (pair.Value is long value && value >= int.MinValue && value <= int.MaxValue)
                        element.properties[pair.Key] = (int)value;
                }
            }
            // A null reply from the native call gives an empty array, never null.
            return elements ?? new GradingElementInfo[0];
        }

        private long Handle
        {
            get
            {
                unsafe
                {
                    // The handle is the first 8 bytes of the native object that m_imp points to.
                    return *(long*)m_imp;
                }
            }
        }
    }
}
