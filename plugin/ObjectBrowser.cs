#region Namespaces Directives

using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Autodesk.Civil.Brirono.Data;
using Autodesk.Windows;
using Newtonsoft.Json.Linq;
using NLog;
using System.Windows;
using static Autodesk.Civil.Brirono.UI.WebInterop;

#endregion Namespaces Directives

namespace Autodesk.Civil.Brirono
{
    public class ObjectBrowser : PaletteSetUI
    {
        #region Declarations

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Single shared instance. It stays null until Create runs and is cleared by Destroy or by
        /// disposing the current instance.
        /// </summary>
        private static ObjectBrowser instance = null;

        private bool _disposed = false;

        #endregion Declarations

        #region Public Methods

        /// <summary>
        /// Creates the ObjectBrowser instance.
        /// </summary>
        public static void Create()
        {
            // Repeated calls keep the existing instance and its size.
            if (ObjectBrowser.instance == null)
            {
                Logger.Debug("Creating object browser");
                ObjectBrowser.instance = new ObjectBrowser();
                // The palette set is built lazily in ShowUi from this size, so the value must be
                // set before the first show to take effect.
                ObjectBrowser.instance.size = new System.Drawing.Size(354, 486);
            }
        }

        /// <summary>
        /// Gets the <see cref="ObjectBrowser"/>
        /// </summary>
        /// <returns>the <see cref="ObjectBrowser"/></returns>
        public static ObjectBrowser Instance()
        {
            return ObjectBrowser.instance;
        }

        /// <summary>
        /// Frees the underlying instance of <see cref="ObjectBrowser"/>.
        /// </summary>
        public static void Destroy()
        {
            // Only drops the static reference; the instance itself is not disposed here.
            ObjectBrowser.instance = null;
        }
        #endregion Public Methods

        /// <summary>
        /// Creates the instance of <see cref="ObjectBrowser"/> class.
        /// </summary>
        public ObjectBrowser() : base(Strings.OBJECT_BROWSER, "object_browser")
        {
            InitialDock = DockSides.Left;
        }

        protected override void Dispose(bool disposing)
        {
            if (this._disposed)
            {
                return;
            }

            if (disposing)
            {
                // Clears the shared reference only if it still points at this object, so disposing
                // an older instance leaves a newer one registered.
                if (this == ObjectBrowser.instance) //If this instance is being used, free it.
                {
                    Destroy();
                }
            }

            this._disposed = true;
            base.Dispose(disposing); //Calls Dispose method of PaletteSetUI class
        }
    }
}
