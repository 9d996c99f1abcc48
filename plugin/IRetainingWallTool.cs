/*
 * Declares the COM interface for the retaining wall tool: MinHeight and MaxHeight doubles at
 * DispIds 1 and 2, a Reverse flag at 3, and Units at 100.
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
  [Guid("D67D4C70-1AD2-4DBB-9AB6-2E6D6B44EC46")]
  internal interface IRetainingWallTool : IBriroNoTool
  {
    #region Property Definitions
    [DispId(1)]
    double MinHeight
    {
      get;
      set;
    }
    [DispId(2)]
    double MaxHeight
    {
      get;
      set;
    }
    [DispId(3)]
    bool Reverse
    {
      get;
      set;
    }
    /// <summary>
    /// Units repeats the base at 100, above the tool's own ids 1 to 3, so the two ranges stay
    /// apart.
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
