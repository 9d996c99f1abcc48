/*
 * Tests whether a station lies strictly inside a reveal's station range. The range may run in
 * either direction, and its higher bound may lie below its lower one.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.Settings;

namespace Autodesk.Civil.Brirono.Data
{
    public static class RevealExtension
    {
        public static bool IsStationInside(this Reveal reveal, double station)
        {
            double lowerStation = reveal.StartStation;
            double higherStation = reveal.EndStation;
            // When stations decrease along the reveal, the start and end swap roles, so the bounds
            // follow the reveal's direction of travel.
            if(!reveal.StationIncrease)
            {
                lowerStation = reveal.EndStation;
                higherStation = reveal.StartStation;
            }

            if(higherStation > lowerStation)
            {
                if (station > lowerStation && station < higherStation)
                    return true;
            }
            else
            {
                // When the bounds do not increase, the range is taken as wrapping. For example,
                // lower 90 and higher 10 accept 95 and 5 but reject 50. Both branches exclude the
                // bounds themselves.
                if (station > lowerStation || station < higherStation)
                    return true;
            }
            return false;
        }
    }
}
