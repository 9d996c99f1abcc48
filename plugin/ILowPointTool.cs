/*
 * Declares the COM interface for the low point tool: a DiamondShaped flag at DispId 1, an
 * OrientationAngle double at 2, and Units at 100.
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
  [Guid("447F4BA0-EFAE-4CC8-B143-EAADDE648011")]
  internal interface ILowPointTool : IBriroNoTool
  {
    #region Property Definitions
    [DispId(1)]
    bool DiamondShaped
    {
      get;
      set;
    }
    /// <summary>
    /// OrientationAngle is a plain double, and its angular unit is not stated in this interface.
    /// </summary>
    [DispId(2)]
    double OrientationAngle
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
