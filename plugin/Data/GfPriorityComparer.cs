/*
 * Orders grading items by a priority number, ascending or descending as the constructor chooses,
 * for use with any sort that takes an IComparer. GradingObject comparisons defer to their
 * ElementInfo, whose priority is read from a property dictionary, while Element comparisons rank
 * only pairs of zones. A second comparer puts limit entries first, then orders by priority, and
 * raises a flag when it meets mixed limit kinds or equal priorities.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.Civil.Brirono.Data
{
    public class PriorityComparer : IComparer<GradingObject>, IComparer<Element>, IComparer<GradingElementInfo>
    {
        /// <summary>
        /// True puts lower priorities first; false reverses every priority comparison.
        /// </summary>
        readonly bool orderByIncrease = true;

        public PriorityComparer(bool byIncrease)
        {
            orderByIncrease = byIncrease;
        }

        public int Compare(GradingObject x, GradingObject y)
        {
            if (object.ReferenceEquals(x, y))
                return 0;
            return Compare(x.ElementInfo, y.ElementInfo);
        }

        public int Compare(Element x, Element y)
        {
            if (object.ReferenceEquals(x, y))
                return 0;

            // Only two zones are ranked by priority; other elements come before zones and compare
            // as equal among themselves, so the order stays consistent in a mixed list.
            if (x is Zone xZone && y is Zone yZone)
            {
                if (!orderByIncrease)
                    return yZone.priority.CompareTo(xZone.priority);
                return xZone.priority.CompareTo(yZone.priority);
            }
            // Because false sorts before true, a non-zone x against a zone y gives
            // false.CompareTo(true) = -1.
            return (x is Zone).CompareTo(y is Zone);
        }

        public int Compare(GradingElementInfo x, GradingElementInfo y)
        {
            if (object.ReferenceEquals(x, y))
                return 0;

            // A missing priority counts as 0.
            bool xFound = x.properties.TryGetValue(PropNames.Priority, out var xValue);
            bool yFound = y.properties.TryGetValue(PropNames.Priority, out var yValue);

            // A stored priority must be a boxed int, because unboxing any other numeric type
            // throws InvalidCastException.
            int xPriority = xFound ? (int)xValue : 0;
            int yPriority = yFound ? (int)yValue : 0;

            if (!orderByIncrease)
                return yPriority.CompareTo(xPriority);
            return xPriority.CompareTo(yPriority);
        }
    }


    public class PriorityComparerUpgrade : IComparer<GradingPriorityInfo>
    {
        /// <summary>
        /// Set to true while sorting whenever two entries share a priority or differ in limit kind,
        /// and never set back to false, so each fresh check needs a new comparer.
        /// </summary>
        public bool RequirePriorityReset { get; private set; }

        public int Compare(GradingPriorityInfo x, GradingPriorityInfo y)
        {
            if (object.ReferenceEquals(x, y))
                return 0;

            // Limit entries sort before non-limit ones: a non-limit x returns 1, which places it
            // after y.
            if (x.IsLimit != y.IsLimit)
            {
                RequirePriorityReset = true;
                if (!x.IsLimit)
                    return 1;
                else
                    return -1;
            }

            var comp = x.Priority.CompareTo(y.Priority);
            if (comp == 0)
            {
                RequirePriorityReset = true;
            }
            return comp;
        }
    }

}
