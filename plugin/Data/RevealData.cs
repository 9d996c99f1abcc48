/*
 * Holds a building pad's reveals and provides the station and parameter arithmetic that the reveal
 * jigs and command rely on. The reveals are loaded from, and saved to, a JSON property on the
 * pad's property set. They are kept in insertion order with indices 0, 1, 2 and so on, which
 * AddReveal assigns and RemoveReveal rebuilds. Stations are arc lengths from the curve's lower
 * parameter bound, and spans on a closed outline may wrap past its end.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;


namespace Autodesk.Civil.Brirono.Data
{
    public class RevealData
    {
        static NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shortest allowed reveal, in the same length units as stations; the reveal command hands
        /// it to the end jig.
        /// </summary>
        public static double MinimumRevealLength { get; set; } = 0.1;

        private readonly IList<Reveal> reveals = new List<Reveal>();
        /// <summary>
        /// Index given to the next added reveal; after a removal it equals the number of reveals
        /// left.
        /// </summary>
        private int nextIndex = 0;

        public Reveal[] Reveals => reveals.ToArray();

        public string ParentItemId { get; set; }

        /// <summary>
        /// Always returns an object, whose list is empty when the property is missing or not a
        /// string. Stored reveals pass through AddReveal, so their indices are renumbered in stored
        /// order and blank names are filled.
        /// </summary>
        public static RevealData GetRevealData(DBObject obj, Transaction t)
        {
            var data = new RevealData();
            data.ParentItemId = GetParentItemId(obj, t);
            var json = GfElementProperties.Get(t, ToolType.BuildingPad, obj, PropNames.Reveals) as string;
            if (json != null)
            {
                var reveals = Newtonsoft.Json.JsonConvert.DeserializeObject<Reveal[]>(json);
                if (reveals != null)
                {
                    foreach (var r in reveals)
                    {
                        data.AddReveal(r);
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Uses the handle of the pad's property set, as text, as the parent id; returns null when
        /// the definition or set is missing or the lookup throws.
        /// </summary>
        private static string GetParentItemId(DBObject obj, Transaction t)
        {
            var propSetDefId = GfElementPropertySetDef.GetPropertySetDefinition(obj.Database, t, ToolType.BuildingPad);
            if (propSetDefId.IsValid)
            {
                try
                {
                    var propSetId = Autodesk.Aec.PropertyData.DatabaseServices.PropertyDataServices.GetPropertySet(obj, propSetDefId);
                    if (propSetId.IsValid)
                    {
                        var handle = (t.GetObject(propSetId, OpenMode.ForRead) as Autodesk.Aec.PropertyData.DatabaseServices.PropertySet).Handle;
                        return handle.ToString();
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception exp)
                {
                    Logger.Debug("Failed to get parent item id. " + exp.Message);
                }
            }
            return null;
        }

        public static bool SetRevealData(DBObject obj, RevealData data, Transaction t) =>
            GfElementProperties.Set(t, ToolType.BuildingPad, obj, PropNames.Reveals, Newtonsoft.Json.JsonConvert.SerializeObject(data.Reveals));

        public void AddReveal(Reveal reveal)
        {
            // Names come from nextIndex after the increment, so the reveal at index 0 gets the
            // template filled with 1. If that name is already taken, 2, 3 and so on are tried
            // until no existing reveal has it.
            reveal.Index = nextIndex++;
            if (reveal.Name == null || reveal.Name.Trim().Length == 0)
            {
                var idx = nextIndex;
                do
                {
                    reveal.Name = string.Format(Strings.REVEAL_NAME_TEMPLATE, idx++);
                }
                while (reveals.Any(r => r.Name == reveal.Name));
            }
            reveals.Add(reveal);
        }

        public bool RemoveReveal(Reveal reveal)
        {
            // The remaining reveals are renumbered from 0: indices 0, 1, 2 with 1 removed become
            // 0, 1, and nextIndex becomes 2.
            if (reveals.Remove(reveal))
            {
                int idx = 0;
                foreach (var r in reveals)
                {
                    r.Index = idx++;
                }
                nextIndex = idx;
                return true;
            }
            return false;
        }

        public bool IsStationInsideReveal(double station)
        {
            foreach (var r in reveals)
            {
                if (r.IsStationInside(station))
                {
                    return true;
                }
            }
            return false;
        }

        public double ClipEndStation(double startStation, double endStation, bool stationIncrease) =>
            ClipEndStation(startStation, endStation, stationIncrease, reveals);

        /// <summary>
        /// Walks the candidate span in its direction and pulls its end back wherever an existing
        /// reveal begins: a same-direction reveal is met at its start, an opposite one at its end.
        /// Each test uses the span as already clipped by earlier reveals.
        /// </summary>
        public static double ClipEndStation(double startStation, double endStation, bool stationIncrease, IEnumerable<Reveal> reveals)
        {
            Reveal clippingReveal = new Reveal();
            clippingReveal.StartStation = startStation;
            clippingReveal.EndStation = endStation;
            clippingReveal.StationIncrease = stationIncrease;
            foreach (var r in reveals)
            {
                var clipStation = r.StationIncrease == clippingReveal.StationIncrease ? r.StartStation : r.EndStation;
                if (clippingReveal.IsStationInside(clipStation))
                {
                    clippingReveal.EndStation = clipStation;
                }
            }
            return clippingReveal.EndStation;
        }

        public static double StationToParameter(Autodesk.AutoCAD.Geometry.Curve3d curve, double station)
        {
            return curve.GetParameterAtLength(curve.GetInterval().LowerBound, station, true, 0d);
        }

        public static bool IsLongHalf(double startParam, double endParam, bool stationIncrease, Autodesk.AutoCAD.Geometry.Interval interval)
        {
            // True when the span covers more than half the parameter range: on an interval of
            // length 10, a distance of 7 leaves 3, so it is the long half.
            var paramDist = ParamDistance(startParam, endParam, stationIncrease, interval);
            var longHalf = interval.Length - paramDist;
            return paramDist > longHalf;
        }

        /// <summary>
        /// Equal parameters give 0. Because &gt; binds tighter than ==, the span is the plain
        /// difference when the parameters run in the reveal's direction and otherwise wraps through
        /// the curve's end. For example, on [0, 10] increasing from 8 to 2 gives 10 - 6 = 4.
        /// </summary>
        public static double ParamDistance(double startParam, double endParam,
            bool stationIncrease, Autodesk.AutoCAD.Geometry.Interval interval)
        {
            if (startParam == endParam)
            {
                return 0;
            }
            else if (endParam > startParam == stationIncrease)
            {
                return Math.Abs(startParam - endParam);
            }
            else
            {
                var diff = Math.Abs(startParam - endParam);
                return interval.Length - diff;
            }
        }

        public static double ParameterToStation(Autodesk.AutoCAD.Geometry.Curve3d curve, double parameter)
        {
            return curve.GetLength(curve.GetInterval().LowerBound, parameter, 0d);
        }

        public static Autodesk.AutoCAD.Geometry.PointOnCurve3d[] GetSamplePoints(
            Autodesk.AutoCAD.Geometry.Curve3d curve, double startParam, double endParam, bool stationIncrease)
        {
            Autodesk.AutoCAD.Geometry.PointOnCurve3d[] pointsOnCurves;
            double smoothness = 0.1;
            // Orders the two parameters so sampling always runs upward. When end is not above
            // start, which includes equal parameters, the span wraps: it is sampled up to the
            // upper bound, then from the lower bound.
            double start = stationIncrease ? startParam : endParam;
            double end = stationIncrease ? endParam : startParam;
            if (end > start)
            {
                pointsOnCurves = curve.GetSamplePoints(start, end, smoothness);
            }
            else
            {
                using (var range = curve.GetInterval())
                {
                    var pointList = new List<Autodesk.AutoCAD.Geometry.PointOnCurve3d>();
                    pointList.AddRange(curve.GetSamplePoints(start, range.UpperBound, smoothness));
                    pointList.AddRange(curve.GetSamplePoints(range.LowerBound, end, smoothness));
                    pointsOnCurves = pointList.ToArray();
                }
            }
            // Reversed for decreasing reveals, so the points run from startParam toward endParam.
            if (!stationIncrease)
            {
                Array.Reverse(pointsOnCurves);
            }
            return pointsOnCurves;
        }

        public static Autodesk.AutoCAD.Geometry.PointOnCurve3d[] GetRevealSamplePoints(
            Autodesk.AutoCAD.Geometry.Curve3d curve, Reveal reveal)
        {
            var startParam = StationToParameter(curve, reveal.StartStation);
            var endParam = StationToParameter(curve, reveal.EndStation);
            return GetSamplePoints(curve, startParam, endParam, reveal.StationIncrease);
        }
    }
}
