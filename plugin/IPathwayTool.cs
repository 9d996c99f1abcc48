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
  /// COM interface for the pathway tool. The propid constants give the DispIds for properties 1 to
  /// 16.
  /// </summary>
  [ComImport]
  [Guid("9959969B-B7BD-464F-8AF7-060320F2F5E5")]
  internal interface IPathwayTool : IBriroNoTool
  {
#if !NETFRAMEWORK
    public const int propid_maxslope = 1;
    public const int propid_leftSide = 2;
    public const int propid_leftWidth = 3;
    public const int propid_leftCrossSlope = 4;
    public const int propid_leftColor = 5;
    public const int propid_rightSide = 6;
    public const int propid_rightWidth = 7;
    public const int propid_rightCrossSlope = 8;
    public const int propid_rightColor = 9;
    /// <summary>
    /// Ids 10 to 16 belong to read-only properties, so callers can get them but not set them.
    /// </summary>
    public const int propid_symmetricChange = 10;
    public const int propid_curbs = 11;
    public const int propid_profileOptimization = 12;
    public const int propid_kValueForCrestCurves = 13;
    public const int propid_kValueForSagCurves = 14;
    public const int propid_minPVIDistance = 15;
    public const int propid_pviFrequency = 16;
#endif
    #region Property Definitions

    /// <summary>
    /// Property order differs from id order below (Curbs, id 11, comes last), so the ids fix the
    /// dispatch binding rather than the order of declaration.
    /// </summary>
    [DispId(1)]
    double MaxSlope
    {
      get;
      set;
    }
    [DispId(2)]
    bool LeftSide
    {
      get;
      set;
    }
    [DispId(3)]
    double LeftWidth
    {
      get;
      set;
    }
    [DispId(4)]
    double LeftCrossSlope
    {
      get;
      set;
    }
    /// <summary>
    /// The color is an int; its encoding is not defined here.
    /// </summary>
    [DispId(5)]
    int LeftColor
    {
      get;
      set;
    }
    [DispId(6)]
    bool RightSide
    {
      get;
      set;
    }
    [DispId(7)]
    double RightWidth
    {
      get;
      set;
    }
    [DispId(8)]
    double RightCrossSlope
    {
      get;
      set;
    }
    [DispId(9)]
    int RightColor
    {
      get;
      set;
    }
    /// <summary>
    /// Getter only: set elsewhere, not by script callers.
    /// </summary>
    [DispId(10)]
    bool SymmetricChange
    {
      get;
    }
    [DispId(12)]
    bool ProfileOptimization
    {
      get;
    }
    [DispId(13)]
    double KValueForCrestCurves
    {
      get;
    }
    [DispId(14)]
    double KValueForSagCurves
    {
      get;
    }
    [DispId(15)]
    double MinPVIDistance
    {
      get;
    }
    [DispId(16)]
    double PVIFrequency
    {
      get;
    }
    /// <summary>
    /// Declared after ids 12 to 16 but keeps id 11, matching propid_curbs.
    /// </summary>
    [DispId(11)]
    string Curbs
    {
      get;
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
