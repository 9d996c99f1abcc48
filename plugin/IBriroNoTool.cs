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
  /// Base of every tool interface. Units at DispId 100 is the only member common to all tools.
  /// </summary>
  [ComImport]
  [Guid("0D9DB8C7-9127-4A9A-9D87-D06B5FFAABB5")]
  internal interface IBriroNoTool
  {
    #region Property Definitions
#if !NETFRAMEWORK
    /// <summary>
    /// Tool-specific ids start at 1 and must stay below 100 to avoid a clash with Units.
    /// </summary>
    public const int propid_units = 100;
#endif
    [DispId(100)]
    string Units
    {
      get;
      set;
    }
    #endregion
  }
}
