/*
 * Declares the COM interface for the curb tool: Width and Height doubles, a Reverse flag at DispId
 * 3, and Units at 100.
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
  [Guid("AF5A49C3-A1C9-4C39-9578-58AB0E71A1BD")]
  internal interface ICurbTool : IBriroNoTool
  {
    #region Property Definitions
    [DispId(1)]
    double Width
    {
      get;
      set;
    }
    [DispId(2)]
    double Height
    {
      get;
      set;
    }
    /// <summary>
    /// Reverse uses DispId 3, the same id as IRetainingWallTool.Reverse. Ids are scoped to each
    /// interface, so the two do not collide.
    /// </summary>
    [DispId(3)]
    bool Reverse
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
