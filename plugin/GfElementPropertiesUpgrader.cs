/*
 * Migrates zone property-set values from an older property layout to a newer one in two passes.
 * CollectData takes a snapshot for each property-set definition. It records every property value
 * of each property set whose attached object lies in model space, keyed by that object's id,
 * together with the tool type and the upgrade flags. Upgrade must come after the collecting calls,
 * since it works only from those snapshots. For zone entries it reopens each property set for
 * write and derives new values from the old snapshot according to the flags. Property ids are
 * looked up by global name, and a value whose source or target property is absent is left
 * unchanged.
 */
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;

using ObjId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using PsDef = Autodesk.Aec.PropertyData.DatabaseServices.PropertySetDefinition;
using DB = Autodesk.AutoCAD.DatabaseServices.Database;

namespace Autodesk.Civil.Brirono
{
    public class GfElementPropertiesUpgrader
    {
        /// <summary>
        /// One entry per CollectData call, in call order; Upgrade walks them in this order.
        /// </summary>
        private readonly List<GfToolElementsData> m_psetDefAttachedDatas;

        public GfElementPropertiesUpgrader()
        {
            m_psetDefAttachedDatas = new List<GfToolElementsData>();
        }

        /// <summary>
        /// Scan the property sets and collect the data to upgrade
        /// </summary>
        /// <param name="db"></param>
        /// <param name="t"></param>
        /// <param name="psDef"></param>
        /// <param name="items"></param>
        public void CollectData(DB db, Transaction t, ToolType toolType, PsDef psDef, int items)
        {
            // Old values per attached object id, each a map from property global name to the value
            // read from the set.
            Dictionary<ObjId, Dictionary<string, object>> attachedDatas = new();
            ObjId blockId = SymbolUtilityServices.GetBlockModelSpaceId(db);
            foreach (ObjId id in PropertyDataServices.GetAllPropertySetsUsingDefinition(psDef.ObjectId, false))
            {
                PropertySet propertySet = t.GetObject(id, OpenMode.ForRead) as PropertySet;
                ObjId attachedId = propertySet.ObjectAttachedTo;
                DBObject attachedObj = t.GetObject(attachedId, OpenMode.ForRead);
                // Sets on objects outside model space are not collected, so they are not upgraded
                // later.
                if (attachedObj.OwnerId != blockId)
                {
                    continue;
                }

                Dictionary<string, object> propData = new();
                for (int i = 0; i < psDef.Definitions.Count; i++)
                {
                    PropertyDefinition pD = psDef.Definitions[i];
                    propData[pD.GlobalName] = propertySet.GetAt(pD.Id);
                }
                attachedDatas[propertySet.ObjectAttachedTo] = propData;
            }
            m_psetDefAttachedDatas.Add(new GfToolElementsData
            {
                toolType = toolType,
                pSetDefId = psDef.ObjectId,
                upgradeItems = items,
                propertySetDatas = attachedDatas
            });
        }

        public bool Upgrade(Transaction t)
        {
            // Returns false when nothing was collected; otherwise returns true, even if no entry
            // is a zone and nothing is written.
            if (m_psetDefAttachedDatas.Count == 0)
            {
                return false;
            }

            foreach (GfToolElementsData data in m_psetDefAttachedDatas)
            {
                PsDef psDef = t.GetObject(data.pSetDefId, OpenMode.ForRead) as PsDef;
                // Only zone entries are upgraded; the collected data of other tool types is kept
                // but not used here.
                if (data.toolType == ToolType.Zone)
                {
                    UpgradeZonePropertySetDatas(t, psDef, data);
                }
            }

            return true;
        }

        /// <summary>
        /// Turns a global name into the property Id that GetAt and SetAt expect, going through the
        /// definition's index; returns -1 when the name is not in nameIndices.
        /// </summary>
        private static int GetPropIdByGlobName(PsDef psDef, Dictionary<string, int> nameIndices, string propName)
        {
            int index = -1;
            if (nameIndices.TryGetValue(propName, out index))
            {
                return psDef.Definitions[index].Id;
            }
            return -1;
        }

        private static void UpgradeZonePropertySetDatas(Transaction t, PsDef psetDef, GfToolElementsData elementsData)
        {
            Dictionary<string, int> nameIndices = GfElementPropertySetDef.GetGlobalNameIndices(psetDef);
            // The integer stored by CollectData is read as ZoneUpgradeItems flags, so one pass can
            // apply both upgrades.
            ZoneUpgradeItems items = (ZoneUpgradeItems)elementsData.upgradeItems;
            foreach (ObjId id in PropertyDataServices.GetAllPropertySetsUsingDefinition(psetDef.ObjectId, false))
            {
                PropertySet propSet = t.GetObject(id, OpenMode.ForWrite) as PropertySet;
                // A set whose attached object has no snapshot, such as one outside model space, is
                // left as it is.
                if (elementsData.propertySetDatas.TryGetValue(propSet.ObjectAttachedTo, out var oldData))
                {
                    if (items.HasFlag(ZoneUpgradeItems.SlopeConstraint))
                    {
                        UpgradeZoneSlopeConstraint(psetDef, nameIndices, propSet, oldData);
                    }

                    if (items.HasFlag(ZoneUpgradeItems.SkipObjectives))
                    {
                        UpgradeZoneSkipObjectives(psetDef, nameIndices, propSet, oldData);
                    }
                }
            }
        }

        private static void UpgradeZoneSlopeConstraint(PsDef psetDef, Dictionary<string, int> nameIndices, PropertySet propertySet, Dictionary<string, object> oldData)
        {
            //slope of property zone
            int stProp = GetPropIdByGlobName(psetDef, nameIndices, PropNames.SlopeType);
            if (stProp >= 0 &&
                oldData.TryGetValue("RelaxSlopes", out var oldRelaxSlopesObj) &&
                oldData.TryGetValue("Slope", out var oldSlopeObj))
            {
                // RelaxSlopes takes precedence over Slope: RelaxSlopes true gives NoSlope,
                // otherwise Slope true gives Customize, and both false give UseGlobal.
                if ((bool)oldRelaxSlopesObj)
                {
                    propertySet.SetAt(stProp, SlopeConstraintType.NoSlope.GetGlobName());
                }
                else if ((bool)oldSlopeObj)
                {
                    propertySet.SetAt(stProp, SlopeConstraintType.Customize.GetGlobName());
                }
                else
                {
                    propertySet.SetAt(stProp, SlopeConstraintType.UseGlobal.GetGlobName());
                }
            }
        }

        private static void UpgradeZoneSkipObjectives(PsDef psetDef, Dictionary<string, int> nameIndices, PropertySet propertySet, Dictionary<string, object> oldData)
        {
            int balCutFillProp = GetPropIdByGlobName(psetDef, nameIndices, PropNames.BalanceCutAndFill);
            int minEarthworkProp = GetPropIdByGlobName(psetDef, nameIndices, PropNames.MinimizeEarthwork);
            int smoothSurfProp = GetPropIdByGlobName(psetDef, nameIndices, PropNames.SmoothSurface);
            if (balCutFillProp >= 0 && minEarthworkProp >= 0 && smoothSurfProp >= 0 &&
                oldData.TryGetValue("NoMinimization", out var oldNoMinimization))
            {
                // All three objectives take the inverse of the old flag, so NoMinimization true
                // switches all three off and false switches all three on.
                bool toolOptions = !(bool)oldNoMinimization;
                propertySet.SetAt(balCutFillProp, toolOptions);
                propertySet.SetAt(minEarthworkProp, toolOptions);
                propertySet.SetAt(smoothSurfProp, toolOptions);
            }
        }
    }
}
