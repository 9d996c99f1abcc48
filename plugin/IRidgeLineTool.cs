/*
 * Declares the COM interface for the ridge line tool, identical in members and DispIds to the
 * drain line interface: Breakline at 1 and Units at 100.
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
  [Guid("195D5ACE-1490-4534-844A-D86FD2FC0A82")]
  internal interface IRidgeLineTool : IBriroNoTool
  {
    #region Property Definitions
    [DispId(1)]
    bool Breakline
    {
      get;
      set;
    }
    /// <summary>
    /// Units redeclares the base member at its same id, 100.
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
