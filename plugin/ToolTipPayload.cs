/*
 * Describes the JSON for a tooltip: a rectangle saying where it sits, the tip content, and whether
 * it opens on hover. Json.NET maps the lower-case keys onto these properties.
 */
using Newtonsoft.Json;
using System.ComponentModel;

namespace Autodesk.Civil.Brirono
{
  internal class ToolTipPosition
  {
    /// <summary>
    /// With Populate and DefaultValue 0, Json.NET sets each coordinate to 0 when its key is missing
    /// from the JSON.
    /// </summary>
    [JsonProperty("x", DefaultValueHandling = DefaultValueHandling.Populate)]
    [DefaultValue(0)]
    public double X { get; set; }

    [JsonProperty("y", DefaultValueHandling = DefaultValueHandling.Populate)]
    [DefaultValue(0)]
    public double Y { get; set; }

    [JsonProperty("width", DefaultValueHandling = DefaultValueHandling.Populate)]
    [DefaultValue(0)]
    public double Width { get; set; }

    [JsonProperty("height", DefaultValueHandling = DefaultValueHandling.Populate)]
    [DefaultValue(0)]
    public double Height { get; set; }
  }

  internal class ToolTipPayload
  {
    [JsonProperty("position")]
    public ToolTipPosition Position { get; set; }

    [JsonProperty("tip")]
    public object Tip { get; set; }

    [JsonProperty("openOnHover")]
    public bool OpenOnHover { get; set; }
  }
}
