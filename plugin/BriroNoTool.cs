/*
 * Base class for palette tools whose settings appear in a COM property inspector. The constructor
 * reflects over the properties declared directly on the runtime subclass and keys their display
 * names, property names and format types by each property's DispId. The inspector callbacks look
 * up those maps by dispatch id to choose display names, on/off lists, edit controls and formatted
 * text, and fall back to the base class for any id not in the maps. Units decides whether length
 * and volume suffixes are imperial, and Copy records a waypoint that names the tool.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Data;

using Autodesk.AutoCAD.Windows.ToolPalette;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using Autodesk.Civil.Internal;


namespace Autodesk.Civil.Brirono
{
    [ToolAttribute("BriroNoTool", "IDB_TOOL1")]
    [Guid("647A3F47-0583-4200-AF22-DCE65EF1E8C9")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class BriroNoTool : CustomToolBase, IBriroNoTool
    {
        /// <summary>
        /// Display names keyed by DispId, filled once in the constructor and read by
        /// GetDisplayName.
        /// </summary>
        protected Dictionary<int, string> m_propDisplayNames;
        /// <summary>
        /// Only properties that carry PropertyDataFormat get an entry here, so a missing key means
        /// no custom list, control or display string for that id.
        /// </summary>
        protected Dictionary<int, PropertyFormatType> m_propFormatTypes;
        /// <summary>
        /// Property names keyed by DispId; GetPropValue uses them to find the property again by
        /// reflection.
        /// </summary>
        protected Dictionary<int, string> m_propNames;
        /// <summary>
        /// Defaults to "foot", so a new tool reports IsImperial as true until Units is changed.
        /// </summary>
        protected string m_units = "foot";

        public BriroNoTool()
        {
            m_propDisplayNames = new Dictionary<int, string>();
            m_propFormatTypes = new Dictionary<int, PropertyFormatType>();
            m_propNames = new Dictionary<int, string>();

            // DeclaredProperties of the runtime type leaves out inherited members, so for a
            // subclass such as PathwayTool the maps hold only that subclass's properties, and
            // Units (DispId 100), which is declared here, is not mapped. A property without
            // DispIdAttribute is skipped, and a repeated DispId overwrites the earlier entry.
            foreach (PropertyInfo info in GetType().GetTypeInfo().DeclaredProperties)
            {
                DispIdAttribute attribute = info.GetCustomAttribute<DispIdAttribute>();

                if (attribute != null)
                {
                    m_propDisplayNames[attribute.Value] = GfElementPropertySetDef.GetPropertyDisplayName(info);
                    m_propNames[attribute.Value] = info.Name;

                    PropertyDataFormat formatData = info.GetCustomAttribute<PropertyDataFormat>();

                    if (formatData != null)
                    {
                        m_propFormatTypes[attribute.Value] = formatData.Type;
                    }
                }
            }
        }

        public override string ToString()
        {
            return base.ToString();
        }

        /// <summary>
        /// Dispatch id 100 is the id that ShowProperty hides.
        /// </summary>
        [DispId(100)]
        public string Units
        {
            get { return m_units; }
            set { m_units = value; }
        }

        public bool IsImperial()
        {
            // The comparison ignores case, so "Foot" or "FOOT" also count as imperial, and any
            // other text, such as "meter", selects the metric suffixes.
            return m_units.Equals("foot", StringComparison.CurrentCultureIgnoreCase);
        }

        public override void ShowProperty(int dispatchId, out int show)
        {
            // Only the Units id is hidden and every other id gets show = 1; subclasses override
            // this method to hide fields on conditions.
            if (dispatchId == 100)
            {
                show = 0;
            }
            else
            {
                show = 1;
            }
        }

        public override void GetDisplayName(int dispatchId, out string propertyName)
        {
            // Unmapped ids, including Units on a subclass instance, get the base class's name.
            if (m_propDisplayNames.ContainsKey(dispatchId))
            {
                propertyName = m_propDisplayNames[dispatchId];
            }
            else
            {
                base.GetDisplayName(dispatchId, out propertyName);
            }
        }

        public override unsafe void GetPredefinedStrings(int dispatchId, out tagCALPOLESTR value, out tagCADWORD cookie)
        {
            // Toggle properties are offered as a two-entry list, and GetPredefinedValue turns the
            // chosen cookie back into a bool.
            if (m_propFormatTypes.ContainsKey(dispatchId) && m_propFormatTypes[dispatchId] == PropertyFormatType.Toggle)
            {
                // on/off for displaying
                IntPtr sizeOfTextPtr = new IntPtr(Marshal.SizeOf(typeof(IntPtr)));
                IntPtr sizeOfCookiePtr = new IntPtr(Marshal.SizeOf(typeof(UInt32)));
                // Both arrays come from COM task memory and hold two entries each: pointer-sized
                // slots for the strings and 4-byte slots for the cookies.
                IntPtr values = Marshal.AllocCoTaskMem(sizeOfTextPtr.ToInt32() * 2);
                IntPtr cookies = Marshal.AllocCoTaskMem(sizeOfCookiePtr.ToInt32() * 2);
                String[] texts = { Strings.TOGGLE_ON, Strings.TOGGLE_OFF };
                for (int i = 0; i < 2; ++i)
                {
                    IntPtr text = Marshal.StringToCoTaskMemUni(texts[i]);
                    Marshal.WriteIntPtr(values, i * sizeOfTextPtr.ToInt32(), text);
                    // The cookie is 1 - i, so the "on" text at index 0 gets cookie 1 and the "off"
                    // text at index 1 gets cookie 0.
                    Marshal.WriteInt32(cookies, i * sizeOfCookiePtr.ToInt32(), 1 - i);
                }

                value.pElems = (char**)values.ToPointer();
                cookie.pElems = (uint*)cookies.ToPointer();
                value.cElems = 2;
                cookie.cElems = 2;
            }
            else
            {
                base.GetPredefinedStrings(dispatchId, out value, out cookie);
            }
        }

        public override void GetPredefinedValue(int dispatchId, uint cookie, out object value)
        {
            if (m_propFormatTypes.ContainsKey(dispatchId) && m_propFormatTypes[dispatchId] == PropertyFormatType.Toggle)
            {
                // Any nonzero cookie means on; with the cookies from GetPredefinedStrings, 1 gives
                // true and 0 gives false.
                if (cookie > 0)
                {
                    value = true;
                }
                else
                {
                    value = false;
                }
            }
            else
            {
                base.GetPredefinedValue(dispatchId, cookie, out value);
            }
        }

        public override void GetCustomPropertyCtrl(object id, uint lcid, out string programId)
        {
            // The cast requires id to hold a boxed int dispatch id.
            int dispatchId = (int)id;

            // The numeric formats (percentage, degree, run over rise, length and volume) use the
            // extended text edit control, while Toggle and unmapped ids use the base control.
            if (m_propFormatTypes.ContainsKey(dispatchId) &&
                (m_propFormatTypes[dispatchId] == PropertyFormatType.Percentage ||
                m_propFormatTypes[dispatchId] == PropertyFormatType.Degree ||
                m_propFormatTypes[dispatchId] == PropertyFormatType.RunOverRise ||
                    m_propFormatTypes[dispatchId] == PropertyFormatType.Length ||
                    m_propFormatTypes[dispatchId] == PropertyFormatType.Volume))
            {
                programId = "AcPEXCtl.AcPePropertyEditorTextEx.16";
            }
            else
            {
                base.GetCustomPropertyCtrl(id, lcid, out programId);
            }
        }

        public override void GetDisplayString(int dispatchId, out string value)
        {
            if (m_propFormatTypes.ContainsKey(dispatchId))
            {
                PropertyFormatType type = m_propFormatTypes[dispatchId];
                // This runs for every mapped format, Toggle included; GetPropValue returns 0 for a
                // non-double property, and a Toggle then falls through to the inner else.
                double propValue = GetPropValue(dispatchId);
                // The culture comes from the product's language id, so the decimal separator
                // follows the product language and not the system setting.
                var ci = new System.Globalization.CultureInfo(SystemObjects.DynamicLinker.ProductLcid);

                if (type == PropertyFormatType.Percentage)
                {
                    // "F" with no precision uses the culture's default number of decimal digits,
                    // so under an English culture a MaxSlope of 5 becomes "5.00" followed by the
                    // percentage text.
                    value = propValue.ToString("F", ci) + PropertyFormats.PercentageText;
                }
                else if (type == PropertyFormatType.Degree)
                {
                    value = propValue.ToString("F", ci) + PropertyFormats.DegreeText;
                }
                else if (type == PropertyFormatType.RunOverRise)
                {
                    value = propValue.ToString("F", ci) + PropertyFormats.RunOverRiseText;
                }
                else if (type == PropertyFormatType.Length)
                {
                    // Length and volume suffixes follow Units; with the default "foot", the
                    // imperial text is used.
                    bool isImperial = IsImperial();
                    value = propValue.ToString("F", ci) + PropertyFormats.GetLengthText(isImperial);
                }
                else if (type == PropertyFormatType.Volume)
                {
                    bool isImperial = IsImperial();
                    value = propValue.ToString("F", ci) + PropertyFormats.GetVolumeText(isImperial);
                }
                else
                {
                    base.GetDisplayString(dispatchId, out value);
                }
            }
            else
            {
                base.GetDisplayString(dispatchId, out value);
            }
        }

        protected virtual double GetPropValue(int propId)
        {
            // Stays 0 when the id is unmapped or when the property is not a double.
            double value = 0;
            TypeInfo info = GetType().GetTypeInfo();

            if (m_propNames.ContainsKey(propId))
            {
                // Looks up the property on the runtime type by its stored name, which is the same
                // source the constructor read, so every mapped id is found.
                PropertyInfo propertyInfo = info.GetDeclaredProperty(m_propNames[propId]);
                // Bool and int properties are skipped, so the result for them stays 0.
                if (Type.GetTypeCode(propertyInfo.PropertyType) == TypeCode.Double)
                {
                    value = (double)propertyInfo.GetValue(this, null);
                }
            }

            return value;
        }

        /// <summary>
        /// Subclasses override this to supply the name that Copy reports.
        /// </summary>
        protected virtual string GetName()
        {
            return "Base tool";
        }

        public void Copy(ref object pToolIds, ref object pAllStockToolIds, ref Guid pCurrentStockToolId, System.Runtime.InteropServices.ComTypes.IDataObject pDataObject)
        {
            // The name comes from the virtual GetName, so a grading tool reports the name of its
            // tool type.
            string name = GetName();

            AdpWaypoint waypoint = new AdpWaypoint("CIV3D.GFToolPalette");
            waypoint.addAttribute("CIV3D.GFToolPalette.ToolCopied", name, true);
            waypoint.addAttribute("CIV3D.GFPlugin.Version", GfCivilPlugin.GetVersion(), true);
            waypoint.reached();
        }
    }
}
