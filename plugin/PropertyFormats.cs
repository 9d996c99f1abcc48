/*
 * Makes sure a fixed set of named property data formats exists in a drawing's format dictionary,
 * and sets their suffix and precision or their on/off text. GetAll walks FORMATS and creates any
 * missing entry through GetOrCreate, each in its own transaction. It returns a map from format
 * kind to entry id, with the drawing's standard format added under Standard. UpgradeAll walks the
 * same table but only rewrites entries that already exist, inside the caller's transaction. The
 * setters read the shared static texts, and the length and volume setters choose units from the
 * drawing's insertion units through IsImperial.
 */
using System;
using System.Collections.Generic;

using NLog;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Aec.DatabaseServices;
using Autodesk.Aec.PropertyData;
using Autodesk.Aec.PropertyData.DatabaseServices;
using AecPropertyDataFormat = Autodesk.Aec.PropertyData.DatabaseServices.PropertyDataFormat;

namespace Autodesk.Civil.Brirono
{
    public class PropertyFormats
    {
        /// <summary>
        /// Each entry pairs a format kind, its dictionary name and the setter that fills it in;
        /// GetAll and UpgradeAll both iterate this table, so a row added here is both created and
        /// upgraded.
        /// </summary>
        private static (PropertyFormatType, string, SetFormat)[] FORMATS = {
                (PropertyFormatType.Toggle, "GradingObjects-Toggle", SetToggleFormat),
                (PropertyFormatType.Percentage, "GradingObjects-Percentage", SetPercentageFormat),
                (PropertyFormatType.Degree, "GradingObjects-Degree", SetDegreeFormat),
                (PropertyFormatType.RunOverRise, "GradingObjects-RunOverRise", SetRunOverRiseFormat),
                (PropertyFormatType.Length, "GradingObjects-Length", SetLengthFormat),
                (PropertyFormatType.Volume, "GradingObjects-Volume", SetVolumeFormat)
            };
        /// <summary>
        /// Texts written into the toggle format, so a true value displays as "On" and a false one
        /// as "Off".
        /// </summary>
        private static string m_trueText = "On";
        private static string m_falsefText = "Off";
        private static string m_percentageText = "%";
        private static string m_degreeText = "°";
        private static string m_runOverRiseText = ":1";
        private static string m_feetText = "ft";
        private static string m_meterText = "m";
        /// <summary>
        /// The leading space separates the volume unit from the number, while the length suffixes
        /// "ft" and "m" are written with no space.
        /// </summary>
        private static string m_cubicFeetText = " Cu. Ft.";
        private static string m_cubicMeterText = " Cu. M.";
        public static string TrueText
        {
            get => m_trueText;
        }
        public static string FalseText
        {
            get => m_falsefText;
        }
        public static string PercentageText
        {
            get => m_percentageText;
        }
        public static string DegreeText
        {
            get => m_degreeText ;
        }
        public static string RunOverRiseText
        {
            get => m_runOverRiseText;
        }

        /// <summary>
        /// Returns the resource strings from Strings, not the m_feetText and m_meterText fields
        /// that SetLengthFormat writes into the format.
        /// </summary>
        public static string GetLengthText(bool isImperial)
        {
            return isImperial ? Autodesk.Civil.Brirono.Strings.UNIT_FEET : Autodesk.Civil.Brirono.Strings.UNIT_METER;
        }

        public static string GetVolumeText(bool isImperial)
        {
            return isImperial ? Autodesk.Civil.Brirono.Strings.UNIT_CUBIC_FEET : Autodesk.Civil.Brirono.Strings.UNIT_CUBIC_METER;
        }

        /// <summary>
        /// Standard is fetched from the built-in standard format rather than created; every other
        /// kind goes through GetOrCreate, so repeated calls reuse existing entries instead of
        /// adding duplicates.
        /// </summary>
        public static Dictionary<PropertyFormatType, ObjectId> GetAll(Database db)
        {
            Dictionary<PropertyFormatType, ObjectId> formats = new Dictionary<PropertyFormatType, ObjectId>();
            formats[PropertyFormatType.Standard] = DictionaryPropertyDataFormat.GetStandardFormat(db);
            foreach (var info in FORMATS)
            {
                formats[info.Item1] = GetOrCreate(db, info.Item2, info.Item3);
            }
            return formats;
        }
        /// <summary>
        /// Only the five metric units tested below make the drawing metric; any other insertion
        /// unit, such as Inches, Feet or an unset unit, counts as imperial. For example, Meters
        /// gives false and Feet gives true.
        /// </summary>
        public static bool IsImperial(Database db)
        {
            bool isImperial = true;
            UnitsValue unit = db.Insunits;
            if (unit == UnitsValue.Millimeters || unit == UnitsValue.Centimeters || unit == UnitsValue.Decimeters || unit == UnitsValue.Meters
                || unit == UnitsValue.Kilometers)
            {
                isImperial = false;
            }
            return isImperial;
        }

        /// <summary>
        /// Entries missing from the drawing are skipped rather than created; committing the changes
        /// is left to the caller's transaction.
        /// </summary>
        public static void UpgradeAll(Database db, Transaction t)
        {
            foreach (var info in FORMATS)
            {
                UpgradeFormat(db, t, info.Item2, info.Item3);
            }
        }
        #region private routines

        private static void UpgradeFormat(Database db, Transaction t, string name, SetFormat setFormat)
        {
            DictionaryPropertyDataFormat dictionaryFormat = new DictionaryPropertyDataFormat(db);
            if (dictionaryFormat.Has(name, t))
            {
                ObjectId id = dictionaryFormat.GetAt(name);
                // Opened for write so the setter can change the stored format within the caller's
                // transaction.
                AecPropertyDataFormat format = t.GetObject(id, OpenMode.ForWrite) as AecPropertyDataFormat;
                setFormat(db, format);
            }
        }

        private static void SetToggleFormat(Database db, AecPropertyDataFormat dataFormat)
        {
            dataFormat.TrueText = m_trueText;
            dataFormat.FalseText = m_falsefText;
        }

        private static void SetPercentageFormat(Database db, AecPropertyDataFormat dataFormat)
        {
            dataFormat.Suffix = m_percentageText;
            dataFormat.Precision = 2;
        }

        private static void SetDegreeFormat(Database db, AecPropertyDataFormat dataFormat)
        {
            dataFormat.Suffix= m_degreeText;
            dataFormat.Precision = 2;
        }

        private static void SetRunOverRiseFormat(Database db, AecPropertyDataFormat dataFormat)
        {
            dataFormat.Suffix = m_runOverRiseText;
            dataFormat.Precision = 2;
        }

        private static void SetLengthFormat(Database db, AecPropertyDataFormat dataFormat)
        {
            // The unit is fixed when the format is written; for a drawing in Meters this gives the
            // suffix "m".
            dataFormat.Suffix = IsImperial(db)? m_feetText:m_meterText;
            dataFormat.Precision = 2;
        }
        private static void SetVolumeFormat(Database db, AecPropertyDataFormat dataFormat)
        {
            dataFormat.Suffix = IsImperial(db)? m_cubicFeetText: m_cubicMeterText;
            dataFormat.Precision = 2;
        }

        /// <summary>
        /// If the name is absent, a new entry is registered under that name, filled in by the
        /// callback, added to the transaction and committed. When the name already exists, nothing
        /// is written and no commit happens. In both cases the id is then looked up by name.
        /// </summary>
        private static ObjectId GetOrCreate(Database db, String formatDefName, SetFormat callback)
        {
            ObjectId objectId = ObjectId.Null;
            using (SafeTransaction transaction = SafeTransaction.GetTransaction(db, true))
            {
                DictionaryPropertyDataFormat dictionaryFormat = new DictionaryPropertyDataFormat(db);
                if (!dictionaryFormat.Has(formatDefName, transaction.Trans))
                {
                    DictionaryRecord recordFormat = dictionaryFormat.NewEntry();
                    if (recordFormat != null)
                    {
                        dictionaryFormat.AddNewRecord(formatDefName, recordFormat);
                        AecPropertyDataFormat format = recordFormat as AecPropertyDataFormat;
                        callback(db, format);
                        transaction.Trans.AddNewlyCreatedDBObject(recordFormat, true);
                        transaction.Commit();
                    }
                }
                objectId = dictionaryFormat.GetAt(formatDefName);
            }
            return objectId;
        }
        #endregion private routines

        /// <summary>
        /// Signature shared by all setters; the database is passed so the length and volume setters
        /// can check its units.
        /// </summary>
        delegate void SetFormat(Database db, AecPropertyDataFormat dataFormat);
    }
}
