using System;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.Civil.Brirono
{
    /// <summary>
    /// All the requests that can be made to the GfRegistry class.
    /// </summary>
    public static class GfRegistry
    {
        /// <summary>
        /// The key within the application key that identifies where the application is installed.
        /// </summary>
        private const string INSTALL_LOCATION = "InstallLocation";

        /// <summary>
        /// The key within the application key that identifies where samples are installed
        /// </summary>
        private const string SAMPLE_LOCATION = "SampleLocation";

        private const string ReleaseYear = "2027";

        public static string GetApplicationKey()
        {
            // The key path depends on the release year, so settings are kept separately for each
            // release.
            return string.Format(@"Software\Autodesk\Grading Optimization\{0}", ReleaseYear);
        }


        /// <summary>
        /// Get a string from the application registry section, defaulting to @defaultValue if varName has not been set yet.
        /// </summary>
        /// <param name="varName">the name of the variable.</param>
        /// <param name="defaultValue">the value to return if the variable has not been set.</param>
        /// <returns></returns>
        public static string GetApplicationStringValue(string varName, string defaultValue)
        {
            // Application values are read from the machine hive, while user values below come from
            // the current user hive.
            return GetRegistryValue(AutoCAD.Runtime.Registry.LocalMachine, GetApplicationKey(), varName, defaultValue) as String;
        }

        /// <summary>
        /// Get a string from the user registry section, defaulting to @defaultValue if varName has not been set yet.
        /// </summary>
        /// <param name="varName">the name of the variable.</param>
        /// <param name="defaultValue">the value to return if the variable has not been set.</param>
        /// <returns></returns>
        public static string GetUserStringValue(string varName, string defaultValue)
        {
            return GetRegistryValue(AutoCAD.Runtime.Registry.CurrentUser, GetApplicationKey(), varName, defaultValue) as String;
        }
        
        /// <summary>
        /// Get an int from the user registry section, defaulting to @defaultValue if varName has not been set yet.
        /// </summary>
        /// <param name="varName">the name of the variable.</param>
        /// <param name="defaultValue">the value to return if the variable has not been set.</param>
        public static int GetUserIntValue(string varName, int defaultValue)
        {
            var value = GetRegistryValue(AutoCAD.Runtime.Registry.CurrentUser, GetApplicationKey(), varName, defaultValue);
            // A value read as null also falls back to the default.
            if (value == null)
                return defaultValue;
            // Convert.ToInt32 also accepts values stored as strings and throws on ones that do not
            // parse.
            return Convert.ToInt32(value);
        }

        public static void SetUserValue(string varName, object value)
        {
            SetRegistryValue(AutoCAD.Runtime.Registry.CurrentUser, GetApplicationKey(), varName, value);
        }

        private static object GetRegistryValue(AutoCAD.Runtime.RegistryKey parentKey, String section, String varName, object defaultValue)
        {
            // The key is opened read-only; a missing key gives the default.
            using (AutoCAD.Runtime.RegistryKey key = parentKey.OpenSubKey(section))
            {
                if (key != null)
                    return key.GetValue(varName, defaultValue);
            }

            return defaultValue;
        }

        private static void SetRegistryValue(AutoCAD.Runtime.RegistryKey parentKey, String section, String varName, object value)
        {
            // The application key is created when it does not exist yet.
            using (AutoCAD.Runtime.RegistryKey key = parentKey.CreateSubKey(section))
            {
                if (key != null)
                {
                    key.SetValue(varName, value);
                }
            }
        }

        public static string GetInstallLocation()
        {
            return GetApplicationStringValue(INSTALL_LOCATION, null);
        }

        public static string GetSampleLocation()
        {
            // When no sample location is set, the install location is returned instead.
            var location = GetApplicationStringValue(SAMPLE_LOCATION, null);
            if (location == null)
            {
                return GetInstallLocation();
            }
            return location;
        }
    }
}
