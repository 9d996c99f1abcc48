/*
 * Settings for the pond tool, mapped by DispId through the base tool's reflection. The int
 * PondType holds a value of the enum of the same name; GetPredefinedStrings lists every enum value
 * with its display name and uses the enum's integer as the cookie, and GetPredefinedValue stores
 * the chosen cookie back into PondType. ShowProperty reads PondType and SafetyBenchToggle to
 * decide which fields appear, and GetPropertyValue reports the pond type by name rather than by
 * number. Toggle, length, volume, percentage and run-over-rise fields use the base tool's
 * formatting.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;

using Autodesk.AutoCAD.Windows.ToolPalette;

using ComVisibleAttribute = System.Runtime.InteropServices.ComVisibleAttribute;
using System.ComponentModel.DataAnnotations;

namespace Autodesk.Civil.Brirono
{
    /// <summary>
    /// Pond settings. Permanent-water fields show only when the pond is not dry, and safety-bench
    /// fields show only when the bench toggle is on.
    /// </summary>
    [ToolAttribute("PondTool", "IDB_TOOL1")]
    [Guid("85CD3CF4-7385-4840-B5BD-DAFAE966D813")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class PondTool : GradingElementTool, IPondTool
    {
        public PondTool()
        {
            m_toolType = ToolType.Pond;

            // A dry pond hides the permanent-water and aquatic-bench fields, so a new tool starts
            // with them hidden.
            PondType = (int)Autodesk.Civil.Brirono.PondType.Dry;
            // Volume format, so 1000 is shown with the imperial or metric volume text that Units
            // selects.
            MinStorageVolume = 1000;
            MaxStorageDepth = 2;
            AllowBoundaryChange = true;
            BermWidth = 3;
            Freeboard = 0.3;
            InsideSlope = 3;
            // With the toggle off, bench depth, width and slope (ids 9 to 11) start hidden.
            SafetyBenchToggle = false;
            SafetyBenchDepth = 1;
            SafetyBenchWidth = 0;
            SafetyBenchSlope = 6.66;
            PermanentWater = 0;
            AquaticBenchWidth = 5;
            AquaticBenchSlope = 6;
        }

        /// <summary>
        /// Uses PropertyDataList instead of PropertyDataFormat, so it has no entry in the format
        /// map, and only the overrides below build and read its list.
        /// </summary>
        [DispId(1)]
        [ComVisible(true)]
        [Display(ResourceType = typeof(Strings), Name = "POND_TYPE")]
        [PropertyDataList(Type = PropertyListType.PondType)]
        public int PondType { get; set; }

        [DispId(2)]
        [ComVisible(true)]
        [Display(ResourceType = typeof(Strings), Name = "POND_MIN_STORAGE_VOLUME")]
        [PropertyDataFormat(Type = PropertyFormatType.Volume)]
        public double MinStorageVolume { get; set; }

        [DispId(3)]
        [ComVisible(true)]
        [Display(ResourceType = typeof(Strings), Name = "POND_MAX_STORAGE_DEPTH")]
        [PropertyDataFormat(Type = PropertyFormatType.Length)]
        public double MaxStorageDepth { get; set; }

        [DispId(4)]
        [ComVisible(true)]
        [Display(ResourceType = typeof(Strings), Name = "POND_ALLOW_BOUNDARY_CHANGE")]
        [PropertyDataFormat(Type = PropertyFormatType.Toggle)]
        public bool AllowBoundaryChange { get; set; }

        [DispId(5)]
        [ComVisible(true)]
        [Display(ResourceType = typeof(Strings), Name = "POND_BERM_WIDTH")]
        [PropertyDataFormat(Type = PropertyFormatType.Length)]
        public double BermWidth { get; set; }

        [DispId(6)]
        [ComVisible(true)]
        [Display(ResourceType = typeof(Strings), Name = "POND_FREEBOARD")]
        [PropertyDataFormat(Type = PropertyFormatType.Length)]
        public double Freeboard { get; set; }

        /// <summary>
        /// Under an English culture, the default 3 is shown as "3.00" followed by the run-over-rise
        /// text.
        /// </summary>
        [DispId(7)]
        [ComVisible(true)]
        [Display(ResourceType = typeof(Strings), Name = "POND_INSIDE_SLOPE")]
        [PropertyDataFormat(Type = PropertyFormatType.RunOverRise)]
        public double InsideSlope { get; set; }

        [DispId(8)]
        [ComVisible(true)]
        [Display(ResourceType = typeof(Strings), Name = "POND_SAFETY_BENCH")]
        [PropertyDataFormat(Type = PropertyFormatType.Toggle)]
        public bool SafetyBenchToggle { get; set; }

        [DispId(9)]
        [ComVisible(true)]
        [Display(ResourceType = typeof(Strings), Name = "POND_SAFETY_BENCH_DEPTH")]
        [PropertyDataFormat(Type = PropertyFormatType.Length)]
        public double SafetyBenchDepth { get; set; }

        [DispId(10)]
        [ComVisible(true)]
        [Display(ResourceType = typeof(Strings), Name = "POND_SAFETY_BENCH_WIDTH")]
        [PropertyDataFormat(Type = PropertyFormatType.Length)]
        public double SafetyBenchWidth { get; set; }

        [DispId(11)]
        [ComVisible(true)]
        [Display(ResourceType = typeof(Strings), Name = "POND_SAFETY_BENCH_SLOPE")]
        [PropertyDataFormat(Type = PropertyFormatType.Percentage)]
        public double SafetyBenchSlope { get; set; }

        [DispId(12)]
        [ComVisible(true)]
        [Display(ResourceType = typeof(Strings), Name = "POND_PERMANENT_WATER")]
        [PropertyDataFormat(Type = PropertyFormatType.Length)]
        public double PermanentWater { get; set; }

        [DispId(13)]
        [ComVisible(true)]
        [Display(ResourceType = typeof(Strings), Name = "POND_AQUATIC_BENCH_WIDTH")]
        [PropertyDataFormat(Type = PropertyFormatType.Length)]
        public double AquaticBenchWidth { get; set; }

        [DispId(14)]
        [ComVisible(true)]
        [Display(ResourceType = typeof(Strings), Name = "POND_AQUATIC_BENCH_SLOPE")]
        [PropertyDataFormat(Type = PropertyFormatType.RunOverRise)]
        public double AquaticBenchSlope { get; set; }

        public override object GetPropertyValue(PropertyInfo info)
        {
            // The reflected property name is compared with PropNames.PondType; on a match, the int
            // is cast to the enum and reported by its name.
            if (info.Name == PropNames.PondType)
            {
                return ((PondType)PondType).GetGlobName();
            }
            else
            {
                return base.GetPropertyValue(info);
            }
        }

        public override void ShowProperty(int dispatchId, out int show)
        {
            // Ids 12 to 14 are PermanentWater, AquaticBenchWidth and AquaticBenchSlope.
            if (dispatchId == 12 || dispatchId == 13 || dispatchId == 14)
            {
                // The property shares its name with the enum, so the enum member is reached
                // through the full namespace.
                if (PondType == (int)Autodesk.Civil.Brirono.PondType.Dry)
                {
                    show = 0;
                }
                else
                {
                    show = 1;
                }
            }
            else if (dispatchId == 9 || dispatchId == 10 || dispatchId == 11)
            {
                // Ids 9 to 11 are SafetyBenchDepth, SafetyBenchWidth and SafetyBenchSlope.
                show = SafetyBenchToggle ? 1 : 0;
            }
            else
            {
                // Other ids fall back to the base rule, which hides only id 100.
                base.ShowProperty(dispatchId, out show);
            }
        }

        public override unsafe void GetPredefinedStrings(int dispatchId, out tagCALPOLESTR value, out tagCADWORD cookie)
        {
            // Only the pond type list is built here; Toggle ids such as 4 and 8 still get their
            // on/off list from the base tool.
            if (dispatchId == 1) // PondType
            {
                IntPtr sizeOfTextPtr = new IntPtr(Marshal.SizeOf(typeof(IntPtr)));
                IntPtr sizeOfCookiePtr = new IntPtr(Marshal.SizeOf(typeof(UInt32)));
                // Enum.GetValues returns the values sorted by their numeric value, so the list
                // appears in that order.
                var types = (PondType[])Enum.GetValues(typeof(PondType));
                List<string> texts = new List<string>();
                foreach (PondType t in types)
                {
                    texts.Add(t.GetDisplayName());
                }

                // One pointer-sized slot per string and one 4-byte slot per cookie, both taken
                // from COM task memory.
                IntPtr strings = Marshal.AllocCoTaskMem(sizeOfTextPtr.ToInt32() * types.Length);
                IntPtr cookies = Marshal.AllocCoTaskMem(sizeOfCookiePtr.ToInt32() * types.Length);
                for (int i = 0; i < types.Length; ++i)
                {
                    IntPtr text = Marshal.StringToCoTaskMemUni(texts[i]);
                    Marshal.WriteIntPtr(strings, i * sizeOfTextPtr.ToInt32(), text);
                    // The cookie is the enum's own integer, not the list index, so it can be
                    // stored in PondType directly.
                    Marshal.WriteInt32(cookies, i * sizeOfCookiePtr.ToInt32(), (int)types[i]);
                }

                value.pElems = (char**)strings.ToPointer();
                cookie.pElems = (uint*)cookies.ToPointer();
                value.cElems = Convert.ToUInt32(types.Length);
                cookie.cElems = Convert.ToUInt32(types.Length);
            }
            else
            {
                base.GetPredefinedStrings(dispatchId, out value, out cookie);
            }
        }

        public override void GetPredefinedValue(int dispatchId, uint cookie, out object value)
        {
            if (dispatchId == 1) // PondType
            {
                // The cookie is assigned as an int to match the int property, so choosing an entry
                // stores that entry's enum value.
                value = (int)cookie;
            }
            else
            {
                base.GetPredefinedValue(dispatchId, cookie, out value);
            }
        }
    }
}
