/*
 * Declares the standard OLE IOleWindow interface. Because it is IUnknown-based, its method order
 * fixes the vtable slots.
 */
namespace Autodesk.Civil.Brirono
{
  using System;
  using System.Runtime.InteropServices;

  [ComImport]
  [Guid("00000114-0000-0000-C000-000000000046")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IOleWindow
  {
    void GetWindow(out IntPtr phwnd);

    void ContextSensitiveHelp([In, MarshalAs(UnmanagedType.Bool)] bool fEnterMode);
  }
}
