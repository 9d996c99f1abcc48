/*
 * Provides the Help Center palette as one shared instance and lets its web page open sample
 * drawings. Create builds the palette once at 354 by 486, docked right. Instance returns it, and
 * Destroy drops the static reference. The openSampleFile web event hands a file name to
 * OnOpenSampleFile. That handler finds the file under the sample location, then either activates
 * an open document with that path or opens the file.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Newtonsoft.Json.Linq;
using NLog;
using System.Drawing;
using System.IO;
using Autodesk.Civil.Brirono.Data;

namespace Autodesk.Civil.Brirono.UI
{
    public class HelpCenterUI : PaletteSetUI
    {       
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static HelpCenterUI instance = null;

        bool _disposed = false;

        /// <summary>
        /// Repeat calls keep the existing instance and its size.
        /// </summary>
        public static void Create( )
        {
            if( instance == null )
            {
                Logger.Debug( "Creating Help Center" );
                instance = new HelpCenterUI( );
                instance.size = new Size( 354, 486 );
            }
        }

        public static HelpCenterUI Instance( )
        {
            return instance;

        }

        /// <summary>
        /// Only clears the reference; the palette itself is not disposed here.
        /// </summary>
        public static void Destroy( )
        {
            instance = null;
        }

        public HelpCenterUI( )
            : base( Strings.HELP_CENTER, "help_center" )
        {
            InitialDock = DockSides.Right;

            Initialize( );
        }

        void Initialize( )
        {
            WebInterop.RegisterEvent( "openSampleFile", OnOpenSampleFile );
        }

        void Uninitialize( )
        {
            WebInterop.UnregisterEvent( "openSampleFile", OnOpenSampleFile );
        }

        protected void OnOpenSampleFile( string viewName, JToken payload )
        {
            // The payload's text is used as the file name inside the sample folders.
            string filename = payload.ToString( );
            string filepath;
            if( GetSampleFilepath( filename, out filepath ) )
            {
                // The target file may already be open
                foreach( Document doc in Application.DocumentManager )
                {
                    // Both sides go through Path.GetFullPath and are compared ignoring case, so
                    // paths differing only in letter case or relative segments still match.
                    if( filepath.Equals( Path.GetFullPath( doc.Database.Filename ), System.StringComparison.InvariantCultureIgnoreCase ) )
                    {
                        Application.DocumentManager.MdiActiveDocument = doc;
                        return;
                    }
                }
                // Reached only when no open document has the sample's path.
                Application.DocumentManager.AppContextOpenDocument( filepath );
            }
        }

        /// <summary>
        /// Imperial is tried before Metric, so a name present in both resolves to the Imperial
        /// file. With no sample location or no matching file, filepath is empty and the result is
        /// false.
        /// </summary>
        private bool GetSampleFilepath( string sampleFileId, out string filepath )
        {
            // Look for the sample file relative to the installation path
            string loc = GfRegistry.GetSampleLocation( );
            if( loc != null )
            {
                // Check English imperial and metric sample files (not specific to current UI locale)
                filepath = Path.GetFullPath( Path.Combine( loc, "samples/Imperial/", sampleFileId ) );
                if( File.Exists( filepath ) )
                    return true;
                filepath = Path.GetFullPath( Path.Combine( loc, "samples/Metric/", sampleFileId ) );
                if( File.Exists( filepath ) )
                    return true;
            }

            filepath = "";
            return false;
        }

        protected override void OnDocumentToBeDestroyedOrDeactivated( object sender, DocumentCollectionEventArgs e )
        {
            // Palettes associated with a document doesn't destroy them on document close.
        }

        protected override void Dispose( bool disposing )
        {
            if( _disposed )
                return;

            if( disposing )
            {
                // Only the palette held as the shared instance unregisters the web event and
                // clears the reference. Any other instance leaves both alone.
                if( this == instance )
                {
                    Uninitialize( );
                    Destroy( );
                }
            }
            _disposed = true;

            base.Dispose( disposing );
        }
    }
}
