/*
 * Declares the COM interface for the bend line tool, with the same shape as the aligned edge,
 * drain line and ridge line interfaces: Breakline at 1 and Units at 100.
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
  [Guid("9DFF0A32-6EEC-437A-AF0C-49C8F9D728A9")]
  internal interface IBendLineTool : IBriroNoTool
  {
    #region Property Definitions
    [DispId(1)]
    bool Breakline
    {
      get;
      set;
    }
    /// <summary>
    /// Keeps Units at 100, the id the base interface uses.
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
