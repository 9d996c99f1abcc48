/*
 * Builds the online help address from a registry override or a built-in default, followed by the
 * UI language code.
 */
using Autodesk.Civil.Brirono.Data;

namespace Autodesk.Civil.Brirono.UI
{
    public static class HelpSource
    {
        public static string HelpBaseURL
        {
            get
            {
                string helpBaseURL = "https://help.example/view/C3DGO"; // Default

                string helpUrl = GfRegistry.GetApplicationStringValue( "HelpBaseURL", null );
                // An empty or missing registry value keeps the default. Trailing slashes are
                // trimmed, so HelpURL, which adds its own '/', does not produce a double slash.
                if( helpUrl != null && helpUrl.Length > 0 )
                {
                    helpBaseURL = helpUrl.TrimEnd( '/');
                }

                return helpBaseURL; 
            }
        }

        public static string HelpURL
        {
            get
            {
                return string.Format( "{0}/{1}", HelpBaseURL, LanguageName );
            }
        }

        public static string LanguageName
        {
            get
            {
                // Takes the Windows three-letter language name of the resource culture, with one
                // code remapped below.
                string name = Strings.Culture.ThreeLetterWindowsLanguageName;
                if( name == "ESN" )
                {
                    name = "ESP"; // Special case for Spanish language code
                }

                return name;
            }
        }
    }
}
