/*
 * Stores and reads a per-document incompatible-version flag in the document's UserData; a missing
 * key counts as compatible, and CanRunCommand refuses documents where the flag is true.
 */
using Autodesk.AutoCAD.ApplicationServices;
using System;

namespace Autodesk.Civil.Brirono.Data
{
    internal static class VersionStateExtension
    {
        private static string GF_INCOMPATIBLE_VERSION_KEY = "GF_IncompatibleVersion";

        public static bool IsIncompatibleGoVersion(this Document doc)
        {
            return doc.UserData.ContainsKey(GF_INCOMPATIBLE_VERSION_KEY) && Convert.ToBoolean(doc.UserData[GF_INCOMPATIBLE_VERSION_KEY]);
        }

        public static void SetIsIncompatibleGoVersion(this Document doc, bool value)
        {
            doc.UserData[GF_INCOMPATIBLE_VERSION_KEY] = value;
        }
    }
}
