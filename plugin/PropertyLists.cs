/*
 * Keeps list definitions in the drawing whose items are the member names of enums, one list per
 * list kind. GetAll creates any missing list in its own transaction and returns a map from kind to
 * list id. UpgradeAll adds enum names that an existing list lacks, inside the caller's
 * transaction. The PropertyDataList attribute tags a property with its list kind, and GetType maps
 * a kind back to its enum.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Aec.DatabaseServices;
using Autodesk.Aec.PropertyData.DatabaseServices;

namespace Autodesk.Civil.Brirono
{
    /// <summary>
    /// Allowed only on properties; it records which list kind supplies the property's choices.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PropertyDataList : Attribute
    {
        private PropertyListType m_type;
        public PropertyListType Type
        {
            get => m_type;
            set => m_type = value;
        }
    }

    public static class PropertyLists
    {
        /// <summary>
        /// A list is named after the kind's enum member name through GetGlobName, and its items are
        /// the member names of the mapped enum type.
        /// </summary>
        static private readonly Dictionary<PropertyListType, Type> LIST_TYPES = new Dictionary<PropertyListType, Type>()
        {
            {PropertyListType.GradingType, typeof(ToolType)},
            {PropertyListType.PondType, typeof(PondType)},
            {PropertyListType.SlopeConstraintType, typeof(SlopeConstraintType)},
        };

        public static Dictionary<PropertyListType, ObjectId> GetAll(Database db)
        {
            Dictionary<PropertyListType, ObjectId> lists = new Dictionary<PropertyListType, ObjectId>();
            foreach (var info in LIST_TYPES)
            {
                lists[info.Key] = GetOrCreate(db, info.Key.GetGlobName(), info.Value);
            }
            return lists;
        }

        /// <summary>
        /// Returns null for any kind that has no row in LIST_TYPES.
        /// </summary>
        public static Type GetType(PropertyListType listType)
        {
            Type type;
            if (LIST_TYPES.TryGetValue(listType, out type))
            {
                return type;
            }
            return null;
        }
        internal static void UpgradeAll(Database db, Transaction t)
        {
            foreach (var info in LIST_TYPES)
            {
                UpgradeList(db, t, info.Key.GetGlobName(), info.Value);
            }
        }
        /// <summary>
        /// Only adds items. Names no longer in the enum stay in the list, and lists missing from
        /// the drawing are not created here.
        /// </summary>
        private static void UpgradeList(Database db, Transaction t, String listName, Type listType)
        {
            DictionaryListDefinition dictionaryListDefinition = new DictionaryListDefinition(db);
            if (dictionaryListDefinition.Has(listName, t))
            {
                ObjectId objectId = dictionaryListDefinition.GetAt(listName);
                ListDefinition definition = t.GetObject(objectId, OpenMode.ForWrite) as ListDefinition;
                // update the new item
                foreach (String Field in Enum.GetNames(listType))
                {
                    try
                    {
                        // An item counts as missing when this lookup throws an AutoCAD runtime
                        // exception, so a member added to the enum later is appended on the next
                        // upgrade.
                        definition.GetListItem(Field);
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    {
                        definition.AddListItem(Field);
                    }
                }
            }
        }

        private static ObjectId GetOrCreate(Database db, String listName, Type listType)
        {
            ObjectId objectId = ObjectId.Null;
            using (var transaction = SafeTransaction.GetTransaction(db, true))
            {
                DictionaryListDefinition dictionaryListDefinition = new DictionaryListDefinition(db);
                if (!dictionaryListDefinition.Has(listName, transaction.Trans))
                {
                    DictionaryRecord recordListDef = dictionaryListDefinition.NewEntry();
                    if (recordListDef != null)
                    {
                        dictionaryListDefinition.AddNewRecord(listName, recordListDef);
                        ListDefinition definition = recordListDef as ListDefinition;
                        // Enum.GetNames returns the names ordered by their underlying values, so
                        // list items follow that order.
                        foreach (String Field in Enum.GetNames(listType))
                        {
                            definition.AddListItem(Field);
                        }
                        // Restricts which property definitions may use this list to the single
                        // class name added below.
                        StringCollection filter = new StringCollection();
                        filter.Add("AecListUserManualPropertyDef");
                        definition.AppliesToFilter = filter;
                        transaction.Trans.AddNewlyCreatedDBObject(recordListDef, true);
                        // Commits only on the creation path; an existing list is left untouched
                        // here.
                        transaction.Commit();
                    }
                }
                objectId = dictionaryListDefinition.GetAt(listName);
            }
            return objectId;
        }

    }
}
