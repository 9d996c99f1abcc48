#pragma warning disable 0108
using System.Runtime.CompilerServices;
#pragma warning restore 108
namespace Autodesk.Civil.Brirono
{
  using System;
  using Autodesk.AutoCAD.Runtime;
  
  using Autodesk.AutoCAD.DatabaseServices;
  using Autodesk.AutoCAD.Geometry;
  using Autodesk.Aec.DatabaseServices;
  using Autodesk.Aec.PropertyData.DatabaseServices;
  using System.Runtime.InteropServices;
  using acadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
  using Autodesk.AutoCAD.ApplicationServices;
  
  /// <summary>
  /// COM interface for the pond tool. The propid constants mirror the DispIds 1 to 14.
  /// </summary>
  [ComImport]
  [Guid("ACE51BD6-F4B0-44CC-8E8E-5DDAE3FBD0C5")]
  internal interface IPondTool : IBriroNoTool
  {
#if !NETFRAMEWORK
    /// <summary>
    /// The PondType value follows the PondType enum, where Dry is 1 and Wet is 2, so 0 matches no
    /// member.
    /// </summary>
    public const int propid_pondtype = 1;
    public const int propid_minstoragevolume = 2;
    public const int propid_maxstoragedepth = 3;
    public const int propid_allowboundarychange = 4;
    public const int propid_bermwidth = 5;
    public const int propid_freeboard = 6;
    public const int propid_insideslope = 7;
    public const int propid_safetybenchtoggle = 8;
    public const int propid_safetybenchdepth = 9;
    public const int propid_safetybenchwidth = 10;
    public const int propid_safetybenchslope = 11;
    public const int propid_permanentwater = 12;
    public const int propid_aquaticbenchwidth = 13;
    public const int propid_aquaticbenchslope = 14;
#endif
    #region Property Definitions

    /// <summary>
    /// The int must hold a PondType value; nothing here checks that.
    /// </summary>
    [DispId(1)]
    int PondType
    {
      get;
      set;
    }
    [DispId(2)]
    double MinStorageVolume
    {
      get;
      set;
    }
    [DispId(3)]
    double MaxStorageDepth
    {
      get;
      set;
    }
    [DispId(4)]
    bool AllowBoundaryChange
    {
      get;
      set;
    }
    [DispId(5)]
    double BermWidth
    {
      get;
      set;
    }
    [DispId(6)]
    double Freeboard
    {
      get;
      set;
    }
    [DispId(7)]
    double InsideSlope
    {
      get;
      set;
    }
    /// <summary>
    /// The safety bench values at ids 9 to 11 go with this toggle.
    /// </summary>
    [DispId(8)]
    bool SafetyBenchToggle
    {
      get;
      set;
    }
    [DispId(9)]
    double SafetyBenchDepth
    {
      get;
      set;
    }
    [DispId(10)]
    double SafetyBenchWidth
    {
      get;
      set;
    }
    [DispId(11)]
    double SafetyBenchSlope
    {
      get;
      set;
    }
    /// <summary>
    /// PermanentWater is numeric, not a toggle, unlike SafetyBenchToggle.
    /// </summary>
    [DispId(12)]
    double PermanentWater
    {
      get;
      set;
    }
    [DispId(13)]
    double AquaticBenchWidth
    {
      get;
      set;
    }
    [DispId(14)]
    double AquaticBenchSlope
    {
      get;
      set;
    }
    /// <summary>
    /// Units at 100, matching the base.
    /// </summary>
    [DispId(100)]
    string Units
    {
      get;
      set;
    }
    #endregion
  }
}
