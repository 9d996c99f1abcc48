/*
 * Holds the limit flag and priority number of one grading item, together with the id of the
 * property set they belong to.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;

namespace Autodesk.Civil.Brirono.Data
{
    public class GradingPriorityInfo : IEquatable<GradingPriorityInfo>
    {
        bool isLimit;
        int priority;
        ObjectId psetId;

        public bool IsLimit { get => isLimit; set => isLimit = value; }
        public int Priority { get => priority; set => priority = value; }
        public ObjectId PropertySetId { get => psetId; set => psetId = value; }

        /// <summary>
        /// Compares only the limit flag and the priority, so entries from different property sets
        /// can still be equal.
        /// </summary>
        public bool Equals(GradingPriorityInfo other)
        {
            return IsLimit == other.IsLimit && Priority == other.Priority;
        }
    }
}
