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
  /// COM interface for the zone tool. Its ids start at 2, and 1 has no property.
  /// </summary>
  [ComImport]
  [Guid("267F51DD-1F93-4166-A67F-F4F49AF25DFA")]
  internal interface IZoneTool : IBriroNoTool
  {
#if !NETFRAMEWORK
    /// <summary>
    /// The SlopeType value follows SlopeConstraintType, which runs from 1 to 3.
    /// </summary>
    public const int propid_slopetype = 2;
    public const int propid_minslope = 3;
    public const int propid_maxslope = 4;
    public const int propid_alignedsurface = 5;
    public const int propid_exclusivedrainage = 6;
    public const int propid_minimumzoneinclination = 7;
    public const int propid_inclinationdirection = 8;
    public const int propid_depthofmaterial = 9;
    public const int propid_breakline = 10;
    public const int propid_gradinglimit = 11;
    public const int propid_balanceCutAndFill = 12;
    public const int propid_minimizeEarthwork = 13;
    public const int propid_smoothSurface = 14;
    /// <summary>
    /// Id 15 is declared between ids 6 and 7 below; binding goes by id, not by position.
    /// </summary>
    public const int propid_hidedrainageelement = 15;
#endif
    #region Property Definitions
    /// <summary>
    /// The int must hold a SlopeConstraintType value.
    /// </summary>
    [DispId(2)]
    int SlopeType
    {
      get;
      set;
    }
    [DispId(3)]
    double MinSlope
    {
      get;
      set;
    }
    [DispId(4)]
    double MaxSlope
    {
      get;
      set;
    }
    [DispId(5)]
    bool AlignedSurface
    {
      get;
      set;
    }
    [DispId(6)]
    bool ExclusiveDrainage
    {
      get;
      set;
    }
    /// <summary>
    /// Matches propid_hidedrainageelement (15).
    /// </summary>
    [DispId(15)]
    bool HideDrainageElement
    {
      get;
      set;
    }
    [DispId(7)]
    bool MinimumZoneInclination
    {
      get;
      set;
    }
    [DispId(8)]
    double InclinationDirection
    {
      get;
      set;
    }
    [DispId(9)]
    double DepthOfMaterial
    {
      get;
      set;
    }
    [DispId(10)]
    bool Breakline
    {
      get;
      set;
    }
    [DispId(11)]
    bool GradingLimit
    {
      get;
      set;
    }
    [DispId(12)]
    bool BalanceCutAndFill
    {
      get;
      set;
    }
    [DispId(13)]
    bool MinimizeEarthwork
    {
      get;
      set;
    }
    [DispId(14)]
    bool SmoothSurface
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
