/*
 * Declares the COM interface for the bounded point tool: a LowerBound and UpperBound pair of
 * doubles at DispIds 1 and 2, plus Units at 100.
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
  [Guid("09D796C4-9F08-4573-B83F-6DDC548929B4")]
  internal interface IBoundedPointTool : IBriroNoTool
  {
    #region Property Definitions
    /// <summary>
    /// The interface sets no rule between the two bounds, so each one can be assigned on its own.
    /// </summary>
    [DispId(1)]
    double LowerBound
    {
      get;
      set;
    }
    [DispId(2)]
    double UpperBound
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
