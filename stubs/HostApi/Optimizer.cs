// Stand-in for the CAD host's API (Autodesk.AutoCAD.ApplicationServices), written from the plug-in's
// callers: the members the optimizer's layer (BrironoController) uses beyond the other stand-in files.
namespace Autodesk.AutoCAD.ApplicationServices
{
    public partial class Document
    {
        /// <summary>Whether the drawing was opened read-only; settable as a stand-in helper.</summary>
        public bool IsReadOnly { get; set; }
    }
}
