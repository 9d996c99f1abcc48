// Stand-in for the CAD host's API (Autodesk.AutoCAD.Ribbon, Autodesk.Windows, Autodesk.AutoCAD.Customization,
// Autodesk.AutoCAD.Internal.Windows), written from the plug-in's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

namespace Autodesk.Windows
{
    /// <summary>The ribbon: its tabs, and whether its workspace is loaded.</summary>
    public partial class RibbonControl
    {
        public RibbonControl()
        {
            Tabs = new RibbonTabCollection(this);
        }

        public RibbonTabCollection Tabs { get; }

        public bool IsLoaded { get; internal set; }
    }

    public partial class RibbonTabCollection : Collection<RibbonTab>
    {
        private readonly RibbonControl owner;

        internal RibbonTabCollection(RibbonControl owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, RibbonTab item)
        {
            item.Owner = owner;
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, RibbonTab item)
        {
            item.Owner = owner;
            base.SetItem(index, item);
        }
    }

    public partial class RibbonTab
    {
        private bool isActive;

        public RibbonTab()
        {
            Panels = new RibbonPanelCollection();
        }

        public event EventHandler Activated;

        public string Id { get; set; }

        public RibbonPanelCollection Panels { get; }

        /// <summary>
        /// Setting true activates the tab: the other tabs of its ribbon become inactive and
        /// Activated is raised.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return isActive;
            }
            set
            {
                if (value == isActive)
                {
                    return;
                }
                isActive = value;
                if (value)
                {
                    if (Owner != null)
                    {
                        foreach (RibbonTab other in Owner.Tabs)
                        {
                            if (other != this)
                            {
                                other.isActive = false;
                            }
                        }
                    }
                    Activated?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        internal RibbonControl Owner { get; set; }

        /// <summary>The tab's panel whose source has this id, null if none.</summary>
        public RibbonPanel FindPanel(string id)
        {
            foreach (RibbonPanel panel in Panels)
            {
                if (panel != null && panel.Source != null && panel.Source.Id == id)
                {
                    return panel;
                }
            }
            return null;
        }
    }

    public partial class RibbonPanelCollection : Collection<RibbonPanel>
    {
    }

    public partial class RibbonPanel
    {
        /// <summary>Whether the workspace shows the panel.</summary>
        public bool IsVisible { get; set; } = true;
    }
}

namespace Autodesk.AutoCAD.Ribbon
{
    using Autodesk.Windows;

    /// <summary>The palette set holding the host's ribbon.</summary>
    public partial class RibbonPaletteSet
    {
        public RibbonPaletteSet()
        {
            RibbonControl = new RibbonControl();
        }

        /// <summary>
        /// Neither workspace event is ever raised in this stub, so their handlers never run;
        /// AutoCAD raises WorkspaceLoaded when a workspace has loaded.
        /// </summary>
        public event EventHandler WorkspaceLoaded;

        public event EventHandler WorkspaceUnloading;

        public RibbonControl RibbonControl { get; }
    }

    public static partial class RibbonServices
    {
        /// <summary>
        /// The ribbon is built when the class is first used, so the property is never null and
        /// RibbonPaletteSetCreated is never raised; in AutoCAD the property is null until the
        /// ribbon exists, and the event fires when it is created.
        /// </summary>
        private static RibbonPaletteSet current = CreateHostRibbon();

        public static event EventHandler RibbonPaletteSetCreated;

        /// <summary>
        /// The host's ribbon. At start it is loaded and holds the two tabs of the host the plug-in
        /// names (Civil Manage, active, and Civil Analyze), with no panels.
        /// </summary>
        public static RibbonPaletteSet RibbonPaletteSet
        {
            get { return current; }
        }

        private static RibbonPaletteSet CreateHostRibbon()
        {
            RibbonPaletteSet ribbon = new RibbonPaletteSet();
            ribbon.RibbonControl.Tabs.Add(new RibbonTab { Id = "ID_Civil3DManage" });
            ribbon.RibbonControl.Tabs.Add(new RibbonTab { Id = "ID_Civil3DAnalyze" });
            ribbon.RibbonControl.Tabs[0].IsActive = true;
            ribbon.RibbonControl.IsLoaded = true;
            return ribbon;
        }
    }
}

namespace Autodesk.AutoCAD.Customization
{
    /// <summary>The ribbon part of a workspace: its tabs and their panels.</summary>
    public partial class WSRibbonRoot
    {
        public WSRibbonRoot()
        {
            WorkspaceTabs = new WSRibbonTabSourceReferenceCollection();
        }

        public WSRibbonTabSourceReferenceCollection WorkspaceTabs { get; }
    }

    public partial class WSRibbonTabSourceReferenceCollection : IEnumerable<WSRibbonTabSourceReference>
    {
        internal readonly List<WSRibbonTabSourceReference> Items = new List<WSRibbonTabSourceReference>();

        public IEnumerator GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator<WSRibbonTabSourceReference> IEnumerable<WSRibbonTabSourceReference>.GetEnumerator()
        {
            return Items.GetEnumerator();
        }
    }

    public partial class WSRibbonTabSourceReference
    {
        internal WSRibbonTabSourceReference(string tabId)
        {
            TabId = tabId;
            Panels = new WSRibbonPanelSourceReferenceCollection();
        }

        public string TabId { get; }

        public WSRibbonPanelSourceReferenceCollection Panels { get; }
    }

    public partial class WSRibbonPanelSourceReferenceCollection : IEnumerable<WSRibbonPanelSourceReference>
    {
        internal readonly List<WSRibbonPanelSourceReference> Items = new List<WSRibbonPanelSourceReference>();

        public IEnumerator GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator<WSRibbonPanelSourceReference> IEnumerable<WSRibbonPanelSourceReference>.GetEnumerator()
        {
            return Items.GetEnumerator();
        }
    }

    public partial class WSRibbonPanelSourceReference
    {
        internal WSRibbonPanelSourceReference(string panelId, bool show)
        {
            PanelId = panelId;
            Show = show;
        }

        public string PanelId { get; }

        public bool Show { get; }
    }
}

namespace Autodesk.AutoCAD.Internal.Windows
{
    using Autodesk.AutoCAD.Customization;
    using Autodesk.AutoCAD.Ribbon;
    using Autodesk.Windows;

    /// <summary>
    /// The workspace's ribbon data as XML. The stand-in keeps no workspace files: the data is
    /// that of the current ribbon (its tabs, their panels and whether each is shown).
    /// </summary>
    public static partial class RibbonData
    {
        /// <summary>
        /// <![CDATA[<rootName Workspace="id"><Tab TabId=".."><Panel PanelId=".." Show="true"/></Tab></rootName>]]>,
        /// null when the host has no ribbon.
        /// </summary>
        public static string LoadXml(string rootName, string workspaceId)
        {
            RibbonPaletteSet ribbon = RibbonServices.RibbonPaletteSet;
            if (ribbon == null)
            {
                return null;
            }
            XmlDocument document = new XmlDocument();
            XmlElement root = document.CreateElement(rootName);
            root.SetAttribute("Workspace", workspaceId ?? string.Empty);
            document.AppendChild(root);
            foreach (RibbonTab tab in ribbon.RibbonControl.Tabs)
            {
                if (tab == null)
                {
                    continue;
                }
                XmlElement tabElement = document.CreateElement("Tab");
                tabElement.SetAttribute("TabId", tab.Id ?? string.Empty);
                root.AppendChild(tabElement);
                foreach (RibbonPanel panel in tab.Panels)
                {
                    if (panel == null)
                    {
                        continue;
                    }
                    XmlElement panelElement = document.CreateElement("Panel");
                    panelElement.SetAttribute("PanelId", panel.Source?.Id ?? string.Empty);
                    panelElement.SetAttribute("Show", XmlConvert.ToString(panel.IsVisible));
                    tabElement.AppendChild(panelElement);
                }
            }
            return document.OuterXml;
        }
    }

    public static partial class RibbonUtil
    {
        /// <summary>Reads the XML RibbonData.LoadXml gives.</summary>
        public static WSRibbonRoot ReadRibbonWorkspaceData(string xml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            WSRibbonRoot root = new WSRibbonRoot();
            foreach (XmlNode tabNode in document.DocumentElement.ChildNodes)
            {
                XmlElement tabElement = tabNode as XmlElement;
                if (tabElement == null || tabElement.Name != "Tab")
                {
                    continue;
                }
                WSRibbonTabSourceReference tab = new WSRibbonTabSourceReference(tabElement.GetAttribute("TabId"));
                foreach (XmlNode panelNode in tabElement.ChildNodes)
                {
                    XmlElement panelElement = panelNode as XmlElement;
                    if (panelElement == null || panelElement.Name != "Panel")
                    {
                        continue;
                    }
                    string show = panelElement.GetAttribute("Show");
                    tab.Panels.Items.Add(new WSRibbonPanelSourceReference(
                        panelElement.GetAttribute("PanelId"),
                        show.Length == 0 || XmlConvert.ToBoolean(show)));
                }
                root.WorkspaceTabs.Items.Add(tab);
            }
            return root;
        }
    }
}
