/*
 * Context menu for building-pad objects, with a root item holding Add, Edit and Delete reveal
 * entries. The constructor builds this tree once. On each popup, OnPopup hides everything and
 * empties the Edit and Delete submenus. Then, when exactly one object is selected and it has a
 * building-pad property set, it shows the root and fills both submenus with one entry per reveal
 * read from RevealData. Add logs a usage waypoint and starts the reveal command, while Edit and
 * Delete act through the per-reveal items added here.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Autodesk.Civil.Brirono.Command;
using Autodesk.Civil.Brirono.Data;
using Autodesk.Civil.Internal;
using Autodesk.Aec.PropertyData;
using Autodesk.Aec.PropertyData.DatabaseServices;
using System;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcTerrainOpt = Autodesk.Civil.Brirono;

namespace Autodesk.Civil.Brirono.UI
{
    class RevealContextMenu : ContextMenuExtension
    {
        public RevealContextMenu()
        {
            this.Popup += OnPopup;

            // The root is the only direct child of this menu, so the visibility loops in OnPopup
            // toggle just this item.
            RootMenuItem = new MenuItem(AcTerrainOpt.Strings.REVEAL_SEGMENT_CONTEXT_MENU);
            MenuItems.Add(RootMenuItem);

            MenuItem add = new MenuItem(AcTerrainOpt.Strings.MENU_ADD_REVEAL);
            add.Click += AddReveal;
            RootMenuItem.MenuItems.Add(add);

            // Edit and Delete have no click handler of their own; they only group the per-reveal
            // subitems built in OnPopup.
            EditMenuItem = new MenuItem(AcTerrainOpt.Strings.MENU_EDIT_REVEAL);
            RootMenuItem.MenuItems.Add(EditMenuItem);

            DeleteMenuItem = new MenuItem(AcTerrainOpt.Strings.MENU_DELETE_REVEAL);
            RootMenuItem.MenuItems.Add(DeleteMenuItem);
        }

        public MenuItem RootMenuItem { get; set; }
        public MenuItem EditMenuItem { get; set; }
        public MenuItem DeleteMenuItem { get; set; }

        private static void AddReveal(object sender, EventArgs e)
        {
            // The waypoint records which menu action was chosen and the plugin version, and is
            // marked reached before the command starts.
            AdpWaypoint waypoint = new AdpWaypoint("CIV3D.GFContextMenu");
            waypoint.addAttribute("CIV3D.GFContextMenu.Name", "AddReveal", true);
            waypoint.addAttribute("CIV3D.GFPlugin.Version", GfCivilPlugin.GetVersion(), true);
            waypoint.reached();

            RevealTool.ExecutingTool = null;
            ToolPaletteCommand.ExecuteCommand("_AeccGradingOptReveal");
        }

        private static void OnPopup(object sender, EventArgs e)
        {
            RevealContextMenu parent = sender as RevealContextMenu;

            Document doc = AcAp.DocumentManager.MdiActiveDocument;

            // Everything starts hidden on each popup and is shown again only after the checks
            // below pass, so an unsupported selection shows no reveal entries.
            foreach (MenuItem item in parent.MenuItems)
            {
                item.Visible = false;
            }

            // Submenus are rebuilt from scratch each time, so entries from a previously selected
            // pad do not linger.
            parent.EditMenuItem.MenuItems.Clear();
            parent.EditMenuItem.Visible = false;

            parent.DeleteMenuItem.MenuItems.Clear();
            parent.DeleteMenuItem.Visible = false;

            if (doc.IsIncompatibleGoVersion())
                return;

            PromptSelectionResult result = doc.Editor.SelectImplied();
            if (result.Status == PromptStatus.OK)
            {
                ObjectId[] selectedEntities = result.Value.GetObjectIds();
                // Reveals belong to a single object, so a multiple selection leaves the menu
                // hidden.
                if (selectedEntities.Length == 1)
                {
                    using (OpenCloseTransaction trans = doc.Database.TransactionManager.StartOpenCloseTransaction())
                    {
                        DBObject checkObject = trans.GetObject(selectedEntities[0], OpenMode.ForRead);
                        ObjectIdCollection propSets = PropertyDataServices.GetPropertySetDefinitionsUsed(checkObject);
                        ObjectId gfPsetId = ObjectId.Null;
                        // An object with no property sets skips the building-pad lookup and keeps
                        // the menu hidden.
                        if (propSets.Count > 0)
                        {
                            gfPsetId = checkObject.GetElementPropertySetId(trans, ToolType.BuildingPad);
                            // An invalid id means no building-pad set is attached, so nothing is
                            // shown.
                            if (gfPsetId.IsValid)
                            {
                                foreach (MenuItem item in parent.MenuItems)
                                {
                                    item.Visible = true;
                                }
                                RevealData masterData = RevealData.GetRevealData(checkObject, trans);
                                Reveal[] reveals = masterData.Reveals;
                                // With no reveals, only the root and its Add entry appear; Edit
                                // and Delete stay hidden because they would be empty.
                                if (reveals.Length > 0)
                                {
                                    foreach (Reveal reveal in reveals)
                                    {
                                        string name = reveal.Name;
                                        // Edit items are keyed by the property set id and Delete
                                        // items by the entity id, matching what each handler
                                        // opens; both carry the reveal's Index.
                                        RevealEditMenuItem subItem = new RevealEditMenuItem(name, gfPsetId, reveal.Index);
                                        parent.EditMenuItem.MenuItems.Add(subItem);

                                        RevealDeleteMenuItem removeItem = new RevealDeleteMenuItem(name, selectedEntities[0], reveal.Index);
                                        parent.DeleteMenuItem.MenuItems.Add(removeItem);
                                    }
                                    parent.EditMenuItem.Visible = true;
                                    parent.DeleteMenuItem.Visible = true;
                                }
                            }
                        }
                        // Ends the read-only transaction; nothing was modified.
                        trans.Commit();
                    }
                }
            }
        }
    }
}
