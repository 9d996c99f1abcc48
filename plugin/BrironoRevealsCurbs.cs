/*
 * Two data classes that Newtonsoft.Json maps to and from JSON objects, each JsonProperty attribute
 * naming the camelCase key for its property. A Reveal and a PathwayCurb each cover a stretch
 * between a start and an end station and carry an index, a name, visible and active flags and a
 * Color. Nothing here checks ranges or order, so values arrive exactly as the JSON holds them.
 */
using System;

using Newtonsoft.Json;

namespace Autodesk.Civil.Brirono
{
    /// <summary>
    /// Besides its station range, a reveal carries four elevation offsets, a low and a high value
    /// at each end.
    /// </summary>
    public class Reveal
    {
        [JsonProperty("index")]
        public int Index { get; set; }
        [JsonProperty("startStation")]
        public double StartStation { get; set; }
        [JsonProperty("endStation")]
        public double EndStation { get; set; }
        [JsonProperty("stationIncrease")]
        public bool StationIncrease { get; set; }
        [JsonProperty("startElevationOffsetLow")]
        public double StartElevationOffsetLow { get; set; }
        [JsonProperty("startElevationOffsetHigh")]
        public double StartElevationOffsetHigh { get; set; }
        [JsonProperty("endElevationOffsetLow")]
        public double EndElevationOffsetLow { get; set; }
        [JsonProperty("endElevationOffsetHigh")]
        public double EndElevationOffsetHigh { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("visible")]
        public bool Visible { get; set; }
        [JsonProperty("active")]
        public bool Active { get; set; }
        /// <summary>
        /// Color is a struct whose public fields r, g and b have no attributes, so Newtonsoft.Json
        /// writes it as a nested object under those key names.
        /// </summary>
        [JsonProperty("color")]
        public Color Color { get; set; }
    }

    /// <summary>
    /// Shares the index, station, name, flag and color keys with Reveal and adds a width, a height
    /// and an integer side code.
    /// </summary>
    public class PathwayCurb
    {
        [JsonProperty("index")]
        public int Index { get; set; }
        [JsonProperty("startStation")]
        public double StartStation { get; set; }
        [JsonProperty("endStation")]
        public double EndStation { get; set; }
        [JsonProperty("stationIncrease")]
        public bool StationIncrease { get; set; }
        [JsonProperty("width")]
        public double Width { get; set; }
        [JsonProperty("height")]
        public double Height { get; set; }
        [JsonProperty("side")]
        public int Side { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("visible")]
        public bool Visible { get; set; }
        [JsonProperty("active")]
        public bool Active { get; set; }
        [JsonProperty("color")]
        public Color Color { get; set; }
    }
}
