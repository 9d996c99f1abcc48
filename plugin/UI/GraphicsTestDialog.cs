/*
 * Hosts a borderless web view named graphics_test that runs a graphics test and reports the
 * outcome. The constructor subscribes OnTestFinished to the graphicsTest web event. When that
 * event arrives for this view, the payload's testPassed flag is copied into TestPassed and the
 * view is hidden. Dispose removes the subscription once.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using System.Drawing;
using Autodesk.Civil.Brirono.Data;

namespace Autodesk.Civil.Brirono.UI
{
    class GraphicsTestResult
    {
        [JsonProperty( PropertyName = "testPassed" ), DefaultValue( false )]
        public bool TestPassed { get; set; }
    }

    internal class GraphicsTestDialog : FormUI
    {
        private bool _disposed = false;

        public GraphicsTestDialog()
            : base( "graphics_test", new Size( 1, 1 ) )
        {
            Initialize( );
            Title = "GOGraphicsTest";
            BorderLess = true;
            Resizable = true;
        }

        public bool TestPassed { get; set; }

        private void OnTestFinished( string viewName, JToken payload )
        {
            // The event is registered by name only, so calls raised for other views reach this
            // handler and are ignored here.
            if( viewName != ViewName )
                return;

            // If the payload yields no object, TestPassed keeps its earlier value. The view is
            // hidden either way.
            GraphicsTestResult result = ( GraphicsTestResult ) payload.ToObject( typeof( GraphicsTestResult ) );
            if( result != null )
            {
                TestPassed = result.TestPassed;
            }

            HideUi( );
        }

        private void Initialize( )
        {
            WebInterop.RegisterEvent( "graphicsTest", OnTestFinished );
        }

        private void Uninitialize( )
        {
            WebInterop.UnregisterEvent( "graphicsTest", OnTestFinished );
        }

        protected override void Dispose( bool disposing )
        {
            // Makes repeat calls a no-op, so the handler is unregistered at most once.
            if( _disposed )
                return;

            if( disposing )
            {
                Uninitialize( );
            }
            _disposed = true;

            base.Dispose( disposing );
        }
    }
}
