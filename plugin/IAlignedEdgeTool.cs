/*
 * Declares the COM interface, bound by its Guid, through which the aligned edge tool exposes a
 * Breakline flag at DispId 1 and its Units string at DispId 100.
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
  [Guid("835C9AA0-8E9C-4452-A1BF-47508C712401")]
  internal interface IAlignedEdgeTool : IBriroNoTool
  {
    #region Property Definitions
    [DispId(1)]
    bool Breakline
    {
      get;
      set;
    }
    /// <summary>
    /// Repeats the base Units at the same DispId 100.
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
