/*
 * Declares the COM interface, bound by its Guid, for the elevation offset tool: MinOffset and
 * MaxOffset doubles at DispIds 1 and 2, with Units at 100.
 */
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
  
  [ComImport]
  [Guid("EA555A6A-A059-4BFD-A460-3A58C5C9DD35")]
  internal interface IElevationOffsetTool : IBriroNoTool
  {
    #region Property Definitions
    /// <summary>
    /// Each offset is set on its own, and the interface ties no rule between the pair.
    /// </summary>
    [DispId(1)]
    double MinOffset
    {
      get;
      set;
    }
    [DispId(2)]
    double MaxOffset
    {
      get;
      set;
    }
    [DispId(100)]
    string Units
    {
      get;
      set;
    }
    #endregion
  }
}
