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
  /// COM interface for the building pad tool. The propid constants mirror the DispIds below and
  /// must change together with them.
  /// </summary>
  [ComImport]
  [Guid("06C02477-057D-418E-B15F-D880E8DE5F51")]
  internal interface IBuildingPadTool : IBriroNoTool
  {
#if !NETFRAMEWORK
    /// <summary>
    /// Elevation is a bool flag despite its name; the numeric limits are MinElevation and
    /// MaxElevation.
    /// </summary>
    public const int propid_elevation = 1;
    public const int propid_minelevation = 2;
    public const int propid_maxelevation = 3;
    public const int propid_levelgradingwithpad = 4;
    public const int propid_depthofmaterial = 5;
    /// <summary>
    /// Reveals has a getter only, so script callers cannot assign it through this interface.
    /// </summary>
    public const int propid_reveals = 6;
    public const int propid_drainaway = 7;
#endif
    #region Property Definitions
    /// <summary>
    /// Matches propid_elevation (1).
    /// </summary>
    [DispId(1)]
    bool Elevation
    {
      get;
      set;
    }
    [DispId(2)]
    double MinElevation
    {
      get;
      set;
    }
    [DispId(3)]
    double MaxElevation
    {
      get;
      set;
    }
    [DispId(4)]
    bool LevelGradingWithPad
    {
      get;
      set;
    }
    [DispId(5)]
    double DepthOfMaterial
    {
      get;
      set;
    }
    /// <summary>
    /// Read-only string, id 6, matching propid_reveals.
    /// </summary>
    [DispId(6)]
    string Reveals
    {
      get;
    }
    [DispId(7)]
    bool DrainAway
    {
      get;
      set;
    }
    /// <summary>
    /// The base declares propid_units as 100; pad ids 1 to 7 stay below it.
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
