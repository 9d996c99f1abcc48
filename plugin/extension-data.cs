/*
 * Moves data between grading objects and typed element models by reflection. Each public field of
 * an Element subclass is paired with a key in the object's property dictionary: the key comes from
 * a PsetPropertyName attribute or from the field name with its first letter capitalized, and the
 * value can pass through a PsetValueConverter. CopyFrom fills fields from the dictionary, then
 * sets name, id and color from the object, and for building pads derives reveal lengths from the
 * projected curve. CopyTo builds a new dictionary and replaces the object's ElementInfo. The other
 * classes mostly hold plain fields for selection, property-change payloads and state defaults.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.Brirono.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Autodesk.Civil.Brirono
{
    public class Element
    { 
        /// <summary>
        /// Does the same work as the instance CopyFieldTo, but the caller supplies the value, so no
        /// Element instance is needed. A new converter is created with Activator on each call, so
        /// the converter type needs a parameterless constructor. If that type is not a
        /// PsetValueConverter, the value is stored unconverted. An existing key is overwritten.
        /// </summary>
        public static void CopyFieldTo(FieldInfo fieldInfo, object propertyValue, Dictionary<string, object> properties)
        {
            string propertyName = FieldToPropertyName(fieldInfo);

            var atts = fieldInfo.GetCustomAttribute<PsetPropertyConverterAttribute>();

            if (atts != null)
            {
                if (Activator.CreateInstance(atts.ConverterType) is PsetValueConverter converter)
                {
                    propertyValue = converter.ConvertToPsetValue(propertyValue);
                }
            }

            properties[propertyName] = propertyValue;
        }

        /// <summary>
        /// id, name, visible, active and color are public fields too, so the reflection passes in
        /// CopyFrom and CopyTo also map them, under keys such as "Id", "Name" and "Visible".
        /// </summary>
        public string id;
        public string name;
        public bool visible;
        public bool active;
        public Color color;

        public void CopyFrom(GradingObject item)
        {
            // GetType() is the runtime subclass, so its own fields and the inherited Element
            // fields are all visited. Any field whose key is missing keeps its current value.
            foreach (var field in GetType().GetFields())
                CopyFieldFrom(item.ElementInfo.properties, field);

            // These assignments run after the reflection pass, so they override anything read from
            // "Name", "Id" or "Color" entries. The id becomes the handle's string form.
            name = item.ElementInfo.name;
            id = item.PSObjId.Handle.ToString();
            color = new Color()
            {
                r = item.ElementInfo.color.r,
                g = item.ElementInfo.color.g,
                b = item.ElementInfo.color.b,
            };

            
            if (item.ToolType == ToolType.BuildingPad)
            {
                // Assumes this instance is a BuildingPad whenever the object's tool type is
                // BuildingPad.
                BuildingPad bp = this as BuildingPad;
                using (var transaction = SafeTransaction.GetTransaction(item.DbObjId.Database, false))
                {
                    var curve = GradingGeometry.GetProjectedCurve(transaction.GetObject(item.DbObjId, OpenMode.ForRead) as Entity);
                    // With no projected curve, revealLengths keeps whatever the reflection pass
                    // read from a "RevealLengths" entry.
                    if (curve != null) 
                    {
                        // Converts the curve's end parameter to a station, which serves as the
                        // full curve length for wrapping negative spans.
                        var bpLength = RevealData.ParameterToStation(curve, curve.GetInterval().UpperBound);                        
                        // If reveals is null, the null-conditional chain short-circuits and
                        // revealLengths becomes null.
                        bp.revealLengths = bp.reveals ?.ToList().ConvertAll(reveal =>
                        {
                            var range = new double[] { reveal.StartStation, reveal.EndStation };
                            // With decreasing stations the range is swapped, so the span is
                            // measured from end to start. For example, start 10 and end 30 give 20
                            // when increasing, but -20 when decreasing.
                            if (!reveal.StationIncrease)
                            {
                                Array.Reverse(range);
                            }
                            var result = range[1] - range[0];
                            // A negative span wraps past the curve end. With bpLength 100, start
                            // 80 and end 20 (increasing) give -60, which becomes 40; the
                            // decreasing 10/30 case gives 80.
                            if (result < 0)
                            {
                                return bpLength + result;
                            }
                            return result;
                        }).ToArray();                                      
                    }
                }
            }
        }

        /// <summary>
        /// Builds the dictionary only from current field values and assigns a new
        /// GradingElementInfo that sets only name, properties and color, so the object's previous
        /// ElementInfo is replaced as a whole.
        /// </summary>
        public void CopyTo(GradingObject obj)
        {
            Dictionary<string, object> properties_ = new Dictionary<string, object>();
            // Where two fields share a key, as relaxSlopes and slopeOverride do in Zone, the value
            // written last wins.
            foreach (var field in GetType().GetFields())
                CopyFieldTo(properties_, field);

            obj.ElementInfo = new GradingElementInfo()
            {
                name = name,
                properties = properties_,
                color = new Color()
                {
                    r = color.r,
                    g = color.g,
                    b = color.b,
                }
            };
        }

        /// <summary>
        /// Without the attribute, "minElevation" becomes "MinElevation" and "breakline" becomes
        /// "Breakline".
        /// </summary>
        static string FieldToPropertyName(FieldInfo fi)
        {
            var atts = fi.GetCustomAttribute<PsetPropertyNameAttribute>();

            if (atts != null) return atts.Name;

            return char.ToUpperInvariant(fi.Name[0]) + fi.Name.Substring(1);
        }

        /// <summary>
        /// Sets the field only when its key exists. A converted value that does not fit the field's
        /// type makes FieldInfo.SetValue throw.
        /// </summary>
        void CopyFieldFrom(Dictionary<string, object> properties, FieldInfo fieldInfo)
        {
            string propertyName = FieldToPropertyName(fieldInfo);

            if (properties.TryGetValue(propertyName, out object propertyValue))
            {
                var atts = fieldInfo.GetCustomAttribute<PsetPropertyConverterAttribute>();

                if (atts != null)
                {
                    if (Activator.CreateInstance(atts.ConverterType) is PsetValueConverter converter)
                    {
                        propertyValue = converter.ConvertFromPsetValue(propertyValue);
                    }
                }

                fieldInfo.SetValue(this, propertyValue);
            }
        }

        /// <summary>
        /// Reads the value from this instance, then converts and stores it exactly as the static
        /// overload does.
        /// </summary>
        void CopyFieldTo(Dictionary<string, object> properties, FieldInfo fieldInfo)
        {
            string propertyName = FieldToPropertyName(fieldInfo);

            object propertyValue = fieldInfo.GetValue(this);

            var atts = fieldInfo.GetCustomAttribute<PsetPropertyConverterAttribute>();

            if (atts != null)
            {
                if (Activator.CreateInstance(atts.ConverterType) is PsetValueConverter converter)
                {
                    propertyValue = converter.ConvertToPsetValue(propertyValue);
                }
            }

            properties[propertyName] = propertyValue;
        }
    }

    public class LowPoint : Element
    {
        [PsetPropertyName("DiamondShaped")]
        public bool diamondShape;
        /// <summary>
        /// The angle passes through DegreeDirectionConverter in both directions, so the dictionary
        /// value under "OrientationAngle" can differ from the field value.
        /// </summary>
        [PsetPropertyName("OrientationAngle")]
        [PsetPropertyConverter(typeof(DegreeDirectionConverter))]
        public double diamondAngle;
    }

    public class BoundedPoint : Element
    {
        [PsetPropertyName("LowerBound")]
        public double minZ;
        [PsetPropertyName("UpperBound")]
        public double maxZ;
    }

    public class PlineElement : Element
    {
        public bool breakline;
    }

    public class Zone : Element
    {
        public bool breakline;
        [PsetPropertyName("AlignedSurface")]
        public bool aligned;       
        [PsetPropertyName("DepthOfMaterial")]
        public double depth;
        public bool gradingLimit;
        [PsetPropertyName("InclinationDirection")]
        [PsetPropertyConverter(typeof(DegreeDirectionConverter))]
        public double inclinationAngle;
        [PsetPropertyName("ExclusiveDrainage")]
        public bool isolatedDrainage;
        [PsetPropertyName("HideDrainageElement")]
        public bool hideDrainageElement;
        /// <summary>
        /// relaxSlopes and slopeOverride both read the single "SlopeType" value through different
        /// converters. On write they compete for that key.
        /// </summary>
        [PsetPropertyName("SlopeType")]
        [PsetPropertyConverter(typeof(RelaxSlopesConverter))]
        public bool relaxSlopes;
        [PsetPropertyName("SlopeType")]
        [PsetPropertyConverter(typeof(SlopeOverrideConverter))]
        public bool slopeOverride;
        [PsetPropertyName("BalanceCutAndFill")]
        public bool cutFillBalance;
        [PsetPropertyName("MinimizeEarthwork")]
        public bool earthworkVolumes;
        [PsetPropertyName("SmoothSurface")]
        public bool smoothContours;
        [PsetPropertyName("MaxSlope")]
        [PsetPropertyConverter(typeof(PercentageSlopeConverter))]
        public double smax;
        [PsetPropertyName("MinSlope")]
        [PsetPropertyConverter(typeof(PercentageSlopeConverter))]
        public double smin;
        /// <summary>
        /// No attribute, so this is stored under "ZoneType" and read back without conversion. The
        /// dictionary value must already be a ZoneType.
        /// </summary>
        public ZoneType zoneType;
        [PsetPropertyName("MinimumZoneInclination")]
        public bool uniformDrainage;
        public int priority;

    }

    public class Pond : Element
    {
        public bool polyIsBottom;
        [PsetPropertyName("MinStorageVolume")]
        public double volume;
        public double maxStorageDepth;
        /// <summary>
        /// Stored under "AllowBoundaryChange" through ReverseBooleanConverter, not as the raw field
        /// value.
        /// </summary>
        [PsetPropertyName("AllowBoundaryChange")]
        [PsetPropertyConverter(typeof(ReverseBooleanConverter))]
        public bool isBoundaryFixed;
        public double bermWidth;
        public double freeboard;
        public double bermSlope;
        [PsetPropertyConverter(typeof(RatioToOneSlopeValueConverter))]
        public double insideSlope;
        [PsetPropertyName("SafetyBenchToggle")]
        public bool hasSafetyBench;
        [PsetPropertyName("SafetyBenchDepth")]
        public double safetyStartDepth;
        public double safetyBenchWidth;
        [PsetPropertyConverter(typeof(PercentageSlopeConverter))]
        public double safetyBenchSlope;
        /// <summary>
        /// A bool field here maps to the "PondType" key, and PondTypeConverter produces the stored
        /// value.
        /// </summary>
        [PsetPropertyName("PondType")]
        [PsetPropertyConverter(typeof(PondTypeConverter))]
        public bool isDry;
        [PsetPropertyName("PermanentWater")]
        public double permWaterDepth;
        public double aquaticBenchWidth;
        [PsetPropertyConverter(typeof(RatioToOneSlopeValueConverter))]
        public double aquaticBenchSlope;
        public double bottomSlope;
        /// <summary>
        /// No attribute, so unlike Zone's inclinationAngle this is stored under "InclinationAngle"
        /// without degree conversion.
        /// </summary>
        public double inclinationAngle;
    }

    public class Curb : Element
    {
        public double width;
        public double height;
        [PsetPropertyName("Reverse")]
        public bool topIsOnRight;
    }

    public class BuildingPad : Element
    {
        [PsetPropertyName("DepthOfMaterial")]
        public double depth;
        [PsetPropertyName("Elevation")]
        public bool isElevationEnabled;
        public double maxElevation;
        public double minElevation;
        public bool levelGradingWithPad;
        public bool drainAway;
        [PsetPropertyConverter(typeof(RevealsConverter))]
        public Reveal[] reveals;
        /// <summary>
        /// Has no converter, so CopyTo also writes it as "RevealLengths". CopyFrom reads that value
        /// first, then recomputes it when a projected curve exists.
        /// </summary>
        public double[] revealLengths;
    }

    public class Pathway : Element
    {
        [PsetPropertyConverter(typeof(PercentageSlopeConverter))]
        public double maxSlope;
        [PsetPropertyConverter(typeof(PercentageSlopeConverter))]
        public double leftCrossSlope;
        [PsetPropertyConverter(typeof(PercentageSlopeConverter))]
        public double rightCrossSlope;
        public double leftWidth;
        public double rightWidth;
        public bool leftSide;
        public bool rightSide;
        /// <summary>
        /// Unlike Element.color, which is stored as the object itself, the side colors pass through
        /// ColorConverter.
        /// </summary>
        [PsetPropertyConverter(typeof(ColorConverter))]
        public Color leftColor;
        [PsetPropertyConverter(typeof(ColorConverter))]
        public Color rightColor;
        public bool symmetricChange;
        public bool isRightSideLastModified;
    }

    public class ElevationOffset : Element
    {
        public double minOffset;
        public double maxOffset;
    }

    public class RetainingWall : Element
    {
        [PsetPropertyName("MaxHeight")]
        public double maxHeight;
        [PsetPropertyName("MinHeight")]
        public double minHeight;
        [PsetPropertyName("Reverse")]
        public bool topIsOnRight;
    }

    public class ElementCategory
    {
        public ElementCategoryTypeUI type;
        /// <summary>
        /// Starts as an empty array, so ElementCount can sum a default category without a null
        /// check.
        /// </summary>
        public Element[] items = new Element[0];
    }

    public class PropertyValue
    {
        public string propertyName;
        /// <summary>
        /// Declared dynamic so one payload shape can carry a value of any type for the named
        /// property.
        /// </summary>
        public dynamic propertyValue;
    }

    public class SelectActionPayload
    {
        public SelectionId[] selectedIds;
    }

    public class ChangePropertyActionPayload
    {
        public SelectionId elementId;
        public PropertyValue[] propertyChanges;
    }

    public class FeatureOverlapActionPayload
    {
        public string siteName;
    }

    public class MultiChangePropertyActionPayload
    {
        public SelectionId[] elementIds;
        public PropertyValue[] propertyChanges;
    }

    public class MultiChangeSpecificPropertyActionPayload
    {
        public ChangePropertyActionPayload[] elementSpecificProperties;
    }

    public class ResizeActionPayload
    {
        public string panelId;
        public double height;
        public double width;
    }

    public class ModelData
    {
        public double minSlope;
        public double maxSlope;
        public bool isImperial;
    }

    public class RGBAHSLV
    {
        public int r;
        public int g;
        public int b;

        public int h;
        public int s;
        public int l;
        public int v;

        public int a;
    };

    public class ColorPickerOptions
    {
        public string id;
        public RGBAHSLV color;
        public bool mixed;
    }

    public class GenericContextData
    {
        public ElementCategoryTypeUI categoryType;
        public string elementId;
    }
                                                
    public class GenericContext
    {
        public string action;
        public GenericContextData data;
    }

    public class GfState
    {
        /// <summary>
        /// Sums item counts across all categories. For example, categories holding 3 and 2 items
        /// give 5. The count is recomputed on every read.
        /// </summary>
        public int ElementCount
        {
            get
            {
                int size = 0;
                foreach (ElementCategory category in categories)
                {
                    size += category.items.Length;
                }
                return size;
            }
        }

        public ElementCategory[] categories = new ElementCategory[0];
        public SelectionId[] selectedItems = new SelectionId[0];
        /// <summary>
        /// The defaults give a slope range of 0 to 0.33 with imperial units until the model data is
        /// replaced.
        /// </summary>
        public ModelData modelData = new ModelData() { minSlope = 0, maxSlope = 0.33, isImperial = true};
        /// <summary>
        /// Starts with an empty id, an RGBAHSLV whose fields are all zero, and mixed set to false.
        /// </summary>
        public ColorPickerOptions colorPickerState = new ColorPickerOptions() { id = "", color = new RGBAHSLV(), mixed = false };
    }
}
