/*
 * Binds acjsInvokeAsync in the native AcJsCoreStub.crx, which takes a name and a JSON argument
 * string and returns an int.
 */
using System.Runtime.InteropServices;

namespace Autodesk.Civil.Brirono.Platform
{
    public static class AcadAPI
    {
        [DllImport("AcJsCoreStub.crx", CallingConvention = CallingConvention.Cdecl,
         CharSet = CharSet.Auto)]
        public static extern int acjsInvokeAsync(string name, string jsonArgs);
    }
}
