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
  /// COM interface for the reveal tool. There is a low/high offset pair for the start and another
  /// for the end.
  /// </summary>
  [ComImport]
  [Guid("54EA1508-0356-4730-9F34-D70DC9F6E4C5")]
  internal interface IRevealTool : IBriroNoTool
  {
#if !NETFRAMEWORK
    public const int propid_startelevationoffsetlow = 1;
    public const int propid_startelevationoffsethigh = 2;
    /// <summary>
    /// SameAsStart (id 3) sits between the start pair and the end pair; the ids are not grouped by
    /// end.
    /// </summary>
    public const int propid_sameasstart = 3;
    public const int propid_endelevationoffsetlow = 4;
    public const int propid_endelevationoffsethigh = 5;
#endif
    #region Property Definitions
    [DispId(1)]
    double StartElevationOffsetLow
    {
      get;
      set;
    }
    [DispId(2)]
    double StartElevationOffsetHigh
    {
      get;
      set;
    }
    /// <summary>
    /// Matches propid_sameasstart.
    /// </summary>
    [DispId(3)]
    bool SameAsStart
    {
      get;
      set;
    }
    [DispId(4)]
    double EndElevationOffsetLow
    {
      get;
      set;
    }
    [DispId(5)]
    double EndElevationOffsetHigh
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
