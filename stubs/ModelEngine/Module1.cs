// Stand-in for the product's native model engine behind Space (Module1, SpaceImpl), written from
// Space's calls: a plain store of a space's surfaces, grading elements, settings and outputs, kept
// as one JSON file at the space's URI, with the transactions Space calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// The native side of a Space; its first 8 bytes are the handle Module1 knows the space by.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct SpaceImpl
{
    public long handle;
}

public static unsafe class Module1
{
    private class OpenSpace
    {
        public string path;
        public string uri;
        public JObject data;
        public JObject snapshot;
        public bool released;
    }

    private static readonly object sync = new object();
    private static readonly Dictionary<long, OpenSpace> spaces = new Dictionary<long, OpenSpace>();
    private static readonly List<string> schemaPaths = new List<string>();
    private static long nextHandle = 1;

    public const string FileExtension = ".gfspace";

    /// <summary>
    /// Folder of spaces created by name: GF_SPACE_DIR when set, else the user's local application
    /// data under GradingOptimization/Spaces.
    /// </summary>
    public static string SpaceFolder
    {
        get
        {
            string dir = Environment.GetEnvironmentVariable("GF_SPACE_DIR");
            if (string.IsNullOrEmpty(dir))
            {
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GradingOptimization", "Spaces");
            }
            return dir;
        }
    }

    /// <summary>
    /// A file URI or a rooted path is the space's file; a bare name is a file in SpaceFolder.
    /// </summary>
    public static string ResolvePath(string nameOrUri)
    {
        if (string.IsNullOrWhiteSpace(nameOrUri) || nameOrUri.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            return null;
        }
        if (Uri.TryCreate(nameOrUri, UriKind.Absolute, out Uri uri) && uri.IsFile)
        {
            return uri.LocalPath;
        }
        if (Path.IsPathRooted(nameOrUri))
        {
            return nameOrUri;
        }
        if (nameOrUri.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return null;
        }
        return Path.Combine(SpaceFolder, nameOrUri + FileExtension);
    }

    public static SpaceImpl* createSpaceNative(string nameOrUri)
    {
        string path = ResolvePath(nameOrUri);
        if (path == null)
        {
            return null;
        }
        var space = new OpenSpace { path = Path.GetFullPath(path) };
        space.uri = new Uri(space.path).AbsoluteUri;
        try
        {
            if (File.Exists(space.path))
            {
                space.data = JObject.Parse(File.ReadAllText(space.path));
            }
            else
            {
                space.data = new JObject();
                Save(space);
            }
        }
        catch (Exception)
        {
            return null;
        }

        SpaceImpl* imp = (SpaceImpl*)Marshal.AllocHGlobal(sizeof(SpaceImpl));
        lock (sync)
        {
            imp->handle = nextHandle++;
            spaces[imp->handle] = space;
        }
        return imp;
    }

    public static void deleteSpaceImpl(SpaceImpl* imp, uint flags)
    {
        if (imp != null)
        {
            Marshal.FreeHGlobal((IntPtr)imp);
        }
    }

    /// <summary>
    /// Releases the space: a transaction still open is rolled back, nothing more is written.
    /// </summary>
    public static bool destroyObjectNative(long handle)
    {
        OpenSpace space = Find(handle);
        if (space == null)
        {
            return false;
        }
        if (space.snapshot != null)
        {
            space.data = space.snapshot;
            space.snapshot = null;
        }
        space.released = true;
        return true;
    }

    public static bool destroyAllObjectsNative(long handle)
    {
        lock (sync)
        {
            return spaces.Remove(handle);
        }
    }

    public static bool startTransactionNative(long handle)
    {
        OpenSpace space = Find(handle);
        if (space == null || space.snapshot != null)
        {
            return false;
        }
        space.snapshot = (JObject)space.data.DeepClone();
        return true;
    }

    public static bool commitTransactionNative(long handle)
    {
        OpenSpace space = Find(handle);
        if (space == null || space.snapshot == null)
        {
            return false;
        }
        if (!Save(space))
        {
            return false;
        }
        space.snapshot = null;
        return true;
    }

    public static string getUriNative(long handle)
    {
        return Find(handle)?.uri;
    }

    public static bool registerSchemaPathNative(string path)
    {
        if (!Directory.Exists(path))
        {
            return false;
        }
        lock (sync)
        {
            if (!schemaPaths.Contains(path))
            {
                schemaPaths.Add(path);
            }
        }
        return true;
    }

    public static bool removeSpaceNative(string nameOrUri)
    {
        string path = ResolvePath(nameOrUri);
        if (path == null || !File.Exists(path))
        {
            return false;
        }
        File.Delete(path);
        return true;
    }

    /// <summary>
    /// Guid of the existing-ground surface, null when the space has none.
    /// </summary>
    public static string getExistingGroundNative(long handle)
    {
        return (string)Find(handle)?.data["existingGround"];
    }

    public static bool setExistingGroundNative(long handle, string guid)
    {
        OpenSpace space = Find(handle);
        if (space == null || FindSurface(space, guid) == null)
        {
            return false;
        }
        space.data["existingGround"] = guid;
        return Changed(space);
    }

    /// <summary>
    /// Adds a TIN surface (x,y,z per point, three point indices per triangle) and returns its guid,
    /// null when the arrays do not make a surface.
    /// </summary>
    public static string addSurfaceNative(long handle, string name, double[] points, int[] indices, int[] nbrs, bool[] visibilities, bool[] edgeLockFlags)
    {
        OpenSpace space = Find(handle);
        if (space == null || !IsSurface(points, indices))
        {
            return null;
        }
        var surface = new JObject { ["guid"] = Guid.NewGuid().ToString(), ["name"] = name ?? string.Empty };
        SetGeometry(surface, points, indices, nbrs, visibilities, edgeLockFlags);
        if (!(space.data["surfaces"] is JArray surfaces))
        {
            space.data["surfaces"] = surfaces = new JArray();
        }
        surfaces.Add(surface);
        return Changed(space) ? (string)surface["guid"] : null;
    }

    public static bool updateExistingGroundNative(long handle, double[] points, int[] indices, int[] nbrs, bool[] visibilities, bool[] edgeLockFlags)
    {
        OpenSpace space = Find(handle);
        JObject surface = space == null ? null : FindSurface(space, (string)space.data["existingGround"]);
        if (surface == null || !IsSurface(points, indices))
        {
            return false;
        }
        SetGeometry(surface, points, indices, nbrs, visibilities, edgeLockFlags);
        return Changed(space);
    }

    /// <summary>
    /// The surface as JSON (guid, name, points, indices, nbrs, visibilities, edgeLockFlags), null
    /// when there is none with that guid.
    /// </summary>
    public static string getSurfaceNative(long handle, string guid)
    {
        OpenSpace space = Find(handle);
        return space == null ? null : FindSurface(space, guid)?.ToString(Formatting.None);
    }

    public static bool setModelSettingsNative(long handle, string settingsJson)
    {
        return SetSection(handle, "settings", null, settingsJson);
    }

    /// <summary>
    /// Replaces the grading elements of one type (a JSON array, outputs included).
    /// </summary>
    public static bool setGradingElementsNative(long handle, string type, string elementsJson)
    {
        return SetSection(handle, "elements", type, elementsJson);
    }

    /// <summary>
    /// The grading elements of one type as a JSON array, empty when there are none.
    /// </summary>
    public static string getGradingElementsNative(long handle, string type)
    {
        OpenSpace space = Find(handle);
        if (space == null)
        {
            return null;
        }
        return space.data["elements"]?[type]?.ToString(Formatting.None) ?? "[]";
    }

    public static string[] getGradingElementTypesNative(long handle)
    {
        OpenSpace space = Find(handle);
        if (space == null)
        {
            return null;
        }
        return (space.data["elements"] as JObject)?.Properties().Select(p => p.Name).ToArray() ?? new string[0];
    }

    private static OpenSpace Find(long handle)
    {
        lock (sync)
        {
            return spaces.TryGetValue(handle, out OpenSpace space) && !space.released ? space : null;
        }
    }

    private static JObject FindSurface(OpenSpace space, string guid)
    {
        if (guid == null || !(space.data["surfaces"] is JArray surfaces))
        {
            return null;
        }
        return surfaces.OfType<JObject>().FirstOrDefault(s => (string)s["guid"] == guid);
    }

    private static bool IsSurface(double[] points, int[] indices)
    {
        if (points == null || indices == null || points.Length % 3 != 0 || indices.Length % 3 != 0)
        {
            return false;
        }
        int count = points.Length / 3;
        return indices.All(i => i >= 0 && i < count);
    }

    private static void SetGeometry(JObject surface, double[] points, int[] indices, int[] nbrs, bool[] visibilities, bool[] edgeLockFlags)
    {
        surface["points"] = new JArray(points);
        surface["indices"] = new JArray(indices);
        surface["nbrs"] = new JArray(nbrs ?? new int[0]);
        surface["visibilities"] = new JArray(visibilities ?? new bool[0]);
        surface["edgeLockFlags"] = new JArray(edgeLockFlags ?? new bool[0]);
    }

    private static bool SetSection(long handle, string section, string key, string json)
    {
        OpenSpace space = Find(handle);
        if (space == null || json == null)
        {
            return false;
        }
        JToken value;
        try
        {
            value = JToken.Parse(json);
        }
        catch (JsonException)
        {
            return false;
        }
        if (key == null)
        {
            space.data[section] = value;
        }
        else
        {
            if (!(space.data[section] is JObject sectionObject))
            {
                space.data[section] = sectionObject = new JObject();
            }
            sectionObject[key] = value;
        }
        return Changed(space);
    }

    /// <summary>
    /// A change inside a transaction waits for the commit; outside one it is written at once.
    /// </summary>
    private static bool Changed(OpenSpace space)
    {
        return space.snapshot != null || Save(space);
    }

    private static bool Save(OpenSpace space)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(space.path));
            string temp = space.path + ".tmp";
            File.WriteAllText(temp, space.data.ToString(Formatting.Indented));
            if (File.Exists(space.path))
            {
                File.Delete(space.path);
            }
            File.Move(temp, space.path);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
