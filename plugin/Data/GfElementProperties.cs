/*
 * Reads and writes single named properties on the property set that a drawing object carries for a
 * given tool type. Get and the first Set resolve the property set definition for the tool type,
 * look up the object's property set under it, then find the property's numeric id by global name
 * before touching the value. The second Set skips the first two steps because both ids are already
 * known. Every path needs an open transaction, and a missing object, database, definition,
 * property set or property yields null or false rather than a value.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.Brirono.Data;

namespace Autodesk.Civil.Brirono.Data
{
    public static class GfElementProperties
    {
        /// <summary>
        /// Resolves the definition from the object's own database, so an object with no database
        /// returns null without any lookup.
        /// </summary>
        public static object Get(Transaction t, ToolType type, DBObject obj, string propName)
        {
            object propValue = null;

            if (obj != null && obj.Database != null)
            {
                ObjectId psetDefId = GfElementPropertySetDef.GetPropertySetDefinition(obj.Database, t, type);
                propValue = Get(t, psetDefId, obj, propName);
            }
            return propValue;
        }

        /// <summary>
        /// Returns null when the definition id is invalid, the object has no property set under it,
        /// or no property in the definition has the requested global name. The property set is
        /// opened only for read.
        /// </summary>
        public static object Get(Transaction t, ObjectId psetDefId, DBObject obj, string propName)
        {
            object propValue = null;
            if (psetDefId.IsValid)
            {
                ObjectId psetId = GetPropertySetId(psetDefId, obj);
                if (psetId.IsValid)
                {
                    int propId = FindPropertyId(t, psetDefId, propName);
                    if (propId != -1)
                    {
                        propValue = ((PropertySet)t.GetObject(psetId, OpenMode.ForRead)).GetAt(propId);
                    }
                }
            }
            return propValue;
        }

        /// <summary>
        /// Returns true only after the value is written. The property set is opened ForWrite, so
        /// the transaction must allow writes.
        /// </summary>
        public static bool Set(Transaction t, ToolType type, DBObject obj, string propName, object value)
        {
            if (obj != null && obj.Database != null)
            {
                ObjectId psetDefId = GfElementPropertySetDef.GetPropertySetDefinition(obj.Database, t, type);
                if (psetDefId.IsValid)
                {
                    ObjectId psetId = GetPropertySetId(psetDefId, obj);
                    if (psetId.IsValid)
                    {
                        int propId = FindPropertyId(t, psetDefId, propName);
                        if (propId != -1)
                        {
                            PropertySet pset = (PropertySet)t.GetObject(psetId, OpenMode.ForWrite);
                            pset.SetAt(propId, value);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Takes ids that are already resolved. It returns a boxed true after writing and otherwise
        /// hands back the value it was given.
        /// </summary>
        public static object Set(Transaction t, ObjectId psetDefId, ObjectId psetId, string propName, object value)
        {
            if (psetDefId.IsValid && psetId.IsValid)
            {
                int propId = FindPropertyId(t, psetDefId, propName);
                if (propId != -1)
                {
                    PropertySet pset = (PropertySet)t.GetObject(psetId, OpenMode.ForWrite);
                    pset.SetAt(propId, value);
                    return true;

                }
            }

            return value;
        }

        /// <summary>
        /// Any AutoCAD runtime exception from the lookup is caught and leaves the result as
        /// ObjectId.Null, so callers only need to test IsValid.
        /// </summary>
        private static ObjectId GetPropertySetId(ObjectId psetDefId, DBObject obj)
        {
            ObjectId psetId = ObjectId.Null;
            if (psetDefId.IsValid)
            {
                try
                {
                    psetId = PropertyDataServices.GetPropertySet(obj, psetDefId);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                }
            }
            return psetId;
        }

        /// <summary>
        /// Scans the definition's properties in order and compares GlobalName by exact,
        /// case-sensitive string equality; the first match wins and -1 means not found.
        /// </summary>
        private static int FindPropertyId(Transaction t, ObjectId psetDefId, string propName)
        {
            int propId = -1;
            PropertySetDefinition psetDef = (PropertySetDefinition)t.GetObject(psetDefId, OpenMode.ForRead);
            PropertyDefinitionCollection defs = psetDef.Definitions;
            foreach (PropertyDefinition propDef in defs)
            {
                if (propDef.GlobalName == propName)
                {
                    propId = propDef.Id;
                    break;
                }
            }
            return propId;
        }
    }
}
