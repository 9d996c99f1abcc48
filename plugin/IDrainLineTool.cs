/*
 * Declares the COM interface for the drain line tool, a Breakline flag at DispId 1 and Units at
 * 100, matching the bend and ridge line interfaces member for member.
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
  [Guid("AD863431-8271-4238-AFD1-562FB902CFDE")]
  internal interface IDrainLineTool : IBriroNoTool
  {
    #region Property Definitions
    [DispId(1)]
    bool Breakline
    {
      get;
      set;
    }
    /// <summary>
    /// Units repeats the base declaration at 100.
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
