/*
 * A context-menu item that strips the grading property set from the currently selected objects.
 * The constructor receives a map from object handle to element category and hooks HandleClick. On
 * click, each implied-selection object found in the map loses the property set definition of its
 * category. This happens inside one document lock and one transaction. Afterwards the palette set
 * is redrawn and grips are refreshed.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Aec.PropertyData.DatabaseServices;
using NLog;
using Autodesk.Civil.Brirono.Data;
using AcPpLib;

namespace Autodesk.Civil.Brirono.UI
{
    class RemoveObjectMenuItem : Autodesk.AutoCAD.Windows.MenuItem
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Decides both which selected objects are processed and which property set definition is
        /// removed from each. Handles absent from the map are skipped.
        /// </summary>
        private readonly Dictionary<Handle, ElementCategoryTypeUI> elementTypesToRemove;

        public RemoveObjectMenuItem(string text, Dictionary<Handle, ElementCategoryTypeUI> elementTypes)
            : base(text)
        {
            elementTypesToRemove = elementTypes;
            Click += new EventHandler(HandleClick);
        }

        void HandleClick(object sender, EventArgs args)
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = Application.DocumentManager.MdiActiveDocument;

            // Uses the selection made before the menu opened; with none, the click does nothing.
            var selection = doc.Editor.SelectImplied( );
            if( selection.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK )
            {
                var ids = selection.Value.GetObjectIds( );
                if( ids.Length >= 1 )
                {
                    try
                    {
                        using ( SafeDocLock.LockDocument( doc ) )
                        {
                            using ( OpenCloseTransaction ocTr = doc.Database.TransactionManager.StartOpenCloseTransaction( ) )
                            {
                                for ( int i = 0; i < ids.Length; i++ )
                                {
                                    DBObject obj = ocTr.GetObject( ids[i], OpenMode.ForRead );

                                    ElementCategoryTypeUI elem;
                                    if( elementTypesToRemove.TryGetValue( obj.Handle, out elem ) )
                                    {
                                        ObjectId psetDefId = GfElementPropertySetDef.GetPropertySetDefinition( doc.Database, ocTr, elem.ToToolType( ) );
                                        PropertyDataServices.RemovePropertySet( obj, psetDefId );
                                    }
                                }
                                // Removals are committed together after the loop. An AutoCAD
                                // exception partway through leaves the transaction uncommitted, so
                                // it is aborted on dispose.
                                ocTr.Commit( );
                            }
                        }

                        // Refresh palette set UI because some panes may show validation errors due to the deleted objects
                        AcPpPaletteSet paletteSet = new AcPpPaletteSet( );
                        // Hiding and showing the palette set makes its panes reload. A hidden
                        // palette set is left alone.
                        if( paletteSet.Visibility == true )
                        {
                            paletteSet.Visibility = false;
                            paletteSet.Visibility = true;
                        }

                        // Redraws grips so that objects which lost their property set stop showing
                        // shade grips.
                        RegenUtils.RedrawGrips( );
                    }
                    catch( Autodesk.AutoCAD.Runtime.Exception ex )
                    {
                        Logger.Error( ex, "Failed to remove grading object" );
                        doc.Editor.WriteMessage( Strings.FAILED_TO_REMOVE_GRADING_OBJECT + "\n" );
                    }
                }
            }
        }
    }
}
