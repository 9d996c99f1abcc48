/*
 * Defines a COM-visible tool palette tool that holds the grading settings for a zone and shows
 * them in a property inspector, keyed by DispId. The constructor sets the starting values.
 * ExclusiveDrainage and MinimumZoneInclination exclude each other: turning either on turns the
 * other off. ShowProperty hides settings that do not apply under the current values of other
 * settings. GetPredefinedStrings fills the SlopeType drop-down with display names and integer
 * cookies, and GetPredefinedValue turns the chosen cookie back into the stored int.
 */
using Autodesk.AutoCAD.Windows.ToolPalette;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Autodesk.Civil.Brirono
{
  [Tool("ZoneTool", "IDB_TOOL1")]
  [Guid("AFBDA9C2-4A02-44D3-8A35-E817C024B1FA")]
  [ComVisible(true)]
  [ClassInterface(ClassInterfaceType.None)]
  public class ZoneTool : GradingElementTool, IZoneTool
  {
    /// <summary>
    /// Backing fields for the two exclusive toggles, so each setter can clear the other's field
    /// directly.
    /// </summary>
    bool m_exclusiveDrainage;
    bool m_minimumZoneInclination;

    /// <summary>
    /// SlopeType starts at UseGlobal, so MinSlope and MaxSlope stay hidden until Customize is
    /// chosen. Both exclusive toggles start false, which keeps InclinationDirection and
    /// HideDrainageElement hidden as well.
    /// </summary>
    public ZoneTool() : base()
    {
      m_toolType = ToolType.Zone;
      SlopeType = (int)SlopeConstraintType.UseGlobal;
      MinSlope = 0.50;
      MaxSlope = 2;
      AlignedSurface = true;
      m_exclusiveDrainage = false;
      HideDrainageElement = false;
      m_minimumZoneInclination = false;
      InclinationDirection = 2;
      DepthOfMaterial = 0;
      Breakline = true;
      GradingLimit = false;
      BalanceCutAndFill = true;
      MinimizeEarthwork = true;
      SmoothSurface = true;
    }

    [ComVisible(true)]
    [DisplayAttribute(ResourceType = typeof(Strings), Name = "ZONE_SLOPE_OVERRIDE")]
    [PropertyDataList(Type = PropertyListType.SlopeConstraintType)]
    [DispId(Dispatch.SlopeType)]
    public int SlopeType { get; set; }

    [ComVisible(true)]
    [DisplayAttribute(ResourceType = typeof(Strings), Name = "ZONE_MIN_SLOPE")]
    [PropertyDataFormat(Type = PropertyFormatType.Percentage)]
    [DispId(Dispatch.MinSlope)]
    public double MinSlope { get; set; }

    [ComVisible(true)]
    [DisplayAttribute(ResourceType = typeof(Strings), Name = "ZONE_MAX_SLOPE")]
    [PropertyDataFormat(Type = PropertyFormatType.Percentage)]
    [DispId(Dispatch.MaxSlope)]
    public double MaxSlope { get; set; }

    [ComVisible(true)]
    [DisplayAttribute(ResourceType = typeof(Strings), Name = "ZONE_ALIGNED_SURFACE")]
    [PropertyDataFormat(Type = PropertyFormatType.Toggle)]
    [DispId(Dispatch.AlignedSurface)]
    public bool AlignedSurface { get; set; }

    [ComVisible(true)]
    [DisplayAttribute(ResourceType = typeof(Strings), Name = "ZONE_EXCLUSIVE_DRAINAGE")]
    [PropertyDataFormat(Type = PropertyFormatType.Toggle)]
    [DispId(Dispatch.ExclusiveDrainage)]
    public bool ExclusiveDrainage
    {
      get { return m_exclusiveDrainage; }
      set
      {
        m_exclusiveDrainage = value;
        if (m_exclusiveDrainage)
          m_minimumZoneInclination = false;
      }
    }

    [ComVisible(true)]
    [DisplayAttribute(ResourceType = typeof(Strings), Name = "ZONE_ISOLATE_INTERNAL_DRAINAGE")]
    [PropertyDataFormat(Type = PropertyFormatType.Toggle)]
    [DispId(Dispatch.HideDrainageElement)]
    public bool HideDrainageElement { get; set; }

    [ComVisible(true)]
    [DisplayAttribute(ResourceType = typeof(Strings), Name = "ZONE_MINIMUM_INCLINATION")]
    [PropertyDataFormat(Type = PropertyFormatType.Toggle)]
    [DispId(Dispatch.MinimumZoneInclination)]
    public bool MinimumZoneInclination
    {
      get { return m_minimumZoneInclination; }
      set
      {
        m_minimumZoneInclination = value;
        if (m_minimumZoneInclination)
          m_exclusiveDrainage = false;
      }
    }

    [ComVisible(true)]
    [DisplayAttribute(ResourceType = typeof(Strings), Name = "ZONE_INCLINATION_DIRECTION")]
    [PropertyDataFormat(Type = PropertyFormatType.Degree)]
    [DispId(Dispatch.InclinationDirection)]
    public double InclinationDirection { get; set; }

    [ComVisible(true)]
    [DisplayAttribute(ResourceType = typeof(Strings), Name = "ZONE_DEPTH_OF_MATERIAL")]
    [PropertyDataFormat(Type = PropertyFormatType.Length)]
    [DispId(Dispatch.DepthOfMaterial)]
    public double DepthOfMaterial { get; set; }

    [ComVisible(true)]
    [DisplayAttribute(ResourceType = typeof(Strings), Name = "BREAKLINE")]
    [PropertyDataFormat(Type = PropertyFormatType.Toggle)]
    [DispId(Dispatch.Breakline)]
    public bool Breakline { get; set; }

    [ComVisible(true)]
    [DisplayAttribute(ResourceType = typeof(Strings), Name = "ZONE_GRADING_LIMIT")]
    [PropertyDataFormat(Type = PropertyFormatType.Toggle)]
    [DispId(Dispatch.GradingLimit)]
    public bool GradingLimit { get; set; }

    [ComVisible(true)]
    [DisplayAttribute(ResourceType = typeof(Strings), Name = "ZONE_BALANCE_CUTANDFILL")]
    [PropertyDataFormat(Type = PropertyFormatType.Toggle)]
    [DispId(Dispatch.BalanceCutAndFill)]
    public bool BalanceCutAndFill { get; set; }

    [ComVisible(true)]
    [DisplayAttribute(ResourceType = typeof(Strings), Name = "ZONE_MINIMIZE_EARTHWORK")]
    [PropertyDataFormat(Type = PropertyFormatType.Toggle)]
    [DispId(Dispatch.MinimizeEarthwork)]
    public bool MinimizeEarthwork { get; set; }

    [ComVisible(true)]
    [DisplayAttribute(ResourceType = typeof(Strings), Name = "ZONE_SMOOTH_SURFACE")]
    [PropertyDataFormat(Type = PropertyFormatType.Toggle)]
    [DispId(Dispatch.SmoothSurface)]
    public bool SmoothSurface { get; set; }

    /// <summary>
    /// For SlopeType, returns the enum's glob name instead of the raw int. All other properties use
    /// the base lookup.
    /// </summary>
    public override object GetPropertyValue(PropertyInfo info)
    {
      if (info.Name == PropNames.SlopeType)
        return ((SlopeConstraintType)SlopeType).GetGlobName();

      return base.GetPropertyValue(info);
    }

    /// <summary>
    /// Sets show to 1 to display a property and 0 to hide it. HideDrainageElement needs
    /// GradingLimit false and ExclusiveDrainage true. For example, GradingLimit false with
    /// ExclusiveDrainage true gives 1, and GradingLimit true gives 0 whatever the drainage value.
    /// </summary>
    public override void ShowProperty(int dispatchId, out int show)
    {
      // Minimum and maximum slope only apply to the Customize constraint.
      if (dispatchId == Dispatch.MinSlope || dispatchId == Dispatch.MaxSlope)
        show = SlopeType == (int)SlopeConstraintType.Customize ? 1 : 0;
      else if (dispatchId == Dispatch.InclinationDirection)
        show = Convert.ToInt32(m_minimumZoneInclination);
      else if (dispatchId == Dispatch.Breakline)
        show = Convert.ToInt32(!GradingLimit);
      else if (dispatchId == Dispatch.HideDrainageElement)
        show = GradingLimit ? 0 : Convert.ToInt32(ExclusiveDrainage);
      else
        base.ShowProperty(dispatchId, out show);
    }

    /// <summary>
    /// Builds two parallel blocks in COM task memory: one holds pointers to Unicode display names,
    /// the other holds 32-bit cookies equal to each enum member's integer. The blocks pass to the
    /// caller through the out structures, and nothing here frees them.
    /// </summary>
    public override void GetPredefinedStrings(int dispatchId, out tagCALPOLESTR value, out tagCADWORD cookie)
    {
      if (dispatchId == Dispatch.SlopeType)
      {
        // The pointer size is 8 bytes in a 64-bit process and 4 in a 32-bit one. A uint always
        // takes 4 bytes.
        var vStrSize = Marshal.SizeOf(typeof(IntPtr));
        var vCkeSize = Marshal.SizeOf(typeof(uint));

        // strs is filled in the same order as vals, so strs[i] is the display name of vals[i].
        var vals = (SlopeConstraintType[])Enum.GetValues(typeof(SlopeConstraintType));
        var strs = new List<string>();
        foreach (var val in vals)
          strs.Add(val.GetDisplayName());

        var vStr = Marshal.AllocCoTaskMem(vStrSize * vals.Length);
        var vCookie = Marshal.AllocCoTaskMem(vCkeSize * vals.Length);
        // Entry i is written at offset i times the element size. With 8-byte pointers, the third
        // name pointer goes at byte 16 and its cookie at byte 8.
        for (var i = 0; i < vals.Length; ++i)
        {
          var ptr = Marshal.StringToCoTaskMemUni(strs[i]);
          Marshal.WriteIntPtr(vStr, i * vStrSize, ptr);
          Marshal.WriteInt32(vCookie, i * vCkeSize, (int)vals[i]);
        }

        // Unsafe code is needed to cast the raw addresses to char** and uint*. Both counts are
        // equal, so the consumer pairs each string with its cookie by index.
        unsafe
        {
          value.pElems = (char**)vStr;
          cookie.pElems = (uint*)vCookie;
          value.cElems = (uint)vals.Length;
          cookie.cElems = (uint)vals.Length;
        }
      }
      else
        base.GetPredefinedStrings(dispatchId, out value, out cookie);
    }

    /// <summary>
    /// The cookie is the enum integer written by GetPredefinedStrings, so returning it as an int
    /// sets SlopeType to that member.
    /// </summary>
    public override void GetPredefinedValue(int dispatchId, uint cookie, out object value)
    {
      if (dispatchId == Dispatch.SlopeType)
        value = (int)cookie;
      else
        base.GetPredefinedValue(dispatchId, cookie, out value);
    }
  }
}
