// Stand-in for KSP's config layer (Assembly-CSharp): ConfigNode reads and writes KSP's cfg text,
// GameDatabase loads every .cfg under the GameData folders the host names, and PartLoader turns
// PART nodes into AvailableParts and makes parts from them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

public class ConfigNode
{
    public string name;
    readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    readonly List<ConfigNode> nodes = new List<ConfigNode>();
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public ConfigNode() : this("") { }
    internal List<ConfigNode> Nodes => nodes;
    public ConfigNode(string name) { this.name = name; }

    public ConfigNode AddNode(string nodeName)
    {
        var n = new ConfigNode(nodeName);
        nodes.Add(n);
        return n;
    }

    public void AddValue(string key, object value) { values.Add(new KeyValuePair<string, string>(key, Convert.ToString(value, Inv))); }

    public string GetValue(string key)
    {
        foreach (var kv in values) if (kv.Key == key) return kv.Value;
        return null;
    }

    public bool RemoveValue(string key) => values.RemoveAll(kv => kv.Key == key) > 0;
    public string[] GetValues(string key) => values.FindAll(kv => kv.Key == key).ConvertAll(kv => kv.Value).ToArray();
    public bool HasValue(string key) => GetValue(key) != null;
    public ConfigNode GetNode(string nodeName) => nodes.Find(n => n.name == nodeName);
    public ConfigNode[] GetNodes(string nodeName) => nodes.FindAll(n => n.name == nodeName).ToArray();
    public bool HasNode(string nodeName) => GetNode(nodeName) != null;

    public bool TryGetValue(string key, ref float value)
    {
        if (!float.TryParse(GetValue(key), NumberStyles.Float, Inv, out float v)) return false;
        value = v;
        return true;
    }

    public bool TryGetValue(string key, ref int value)
    {
        if (!int.TryParse(GetValue(key), NumberStyles.Integer, Inv, out int v)) return false;
        value = v;
        return true;
    }

    public bool TryGetValue(string key, ref double value)
    {
        if (!double.TryParse(GetValue(key), NumberStyles.Float, Inv, out double v)) return false;
        value = v;
        return true;
    }

    public bool TryGetValue(string key, ref bool value)
    {
        if (!bool.TryParse(GetValue(key)?.Trim(), out bool v)) return false;
        value = v;
        return true;
    }

    /// <summary>A node holding the file's top-level values and nodes, or null if there is no file.</summary>
    public static ConfigNode Load(string fileFullName) => File.Exists(fileFullName) ? Parse(File.ReadAllText(fileFullName)) : null;

    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var stack = new Stack<ConfigNode>();
        stack.Push(root);
        string pending = null;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) line = line.Substring(0, comment);
            foreach (string piece in SplitBraces(line))
            {
                string p = piece.Trim();
                if (p.Length == 0) continue;
                if (p == "{") { var n = stack.Peek().AddNode(pending ?? ""); stack.Push(n); pending = null; }
                else if (p == "}") { if (stack.Count > 1) stack.Pop(); pending = null; }
                else if (p.Contains("="))
                {
                    int eq = p.IndexOf('=');
                    stack.Peek().AddValue(p.Substring(0, eq).Trim(), p.Substring(eq + 1).Trim());
                }
                else pending = p;
            }
        }
        return root;
    }

    static IEnumerable<string> SplitBraces(string line)
    {
        int start = 0;
        for (int i = 0; i < line.Length; i++)
        {
            if (line[i] != '{' && line[i] != '}') continue;
            yield return line.Substring(start, i - start);
            yield return line[i].ToString();
            start = i + 1;
        }
        yield return line.Substring(start);
    }

    public bool Save(string fileFullName, string header)
    {
        var sb = new StringBuilder("// " + header + "\n");
        WriteBody(sb, 0);
        File.WriteAllText(fileFullName, sb.ToString());
        return true;
    }

    void WriteBody(StringBuilder sb, int depth)
    {
        string pad = new string('\t', depth);
        foreach (var kv in values) sb.Append(pad).Append(kv.Key).Append(" = ").Append(kv.Value).Append('\n');
        foreach (ConfigNode n in nodes)
        {
            sb.Append(pad).Append(n.name).Append('\n').Append(pad).Append("{\n");
            n.WriteBody(sb, depth + 1);
            sb.Append(pad).Append("}\n");
        }
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        WriteBody(sb, 0);
        return sb.ToString();
    }
}

public class GameDatabase
{
    public static GameDatabase Instance { get; private set; }
    readonly List<ConfigNode> roots = new List<ConfigNode>();

    /// <summary>Loads every .cfg under the given GameData folders (the game's start does this).</summary>
    internal static void Load(IEnumerable<string> gameDataFolders)
    {
        Instance = new GameDatabase();
        foreach (string folder in gameDataFolders)
        {
            // Only .cfg files are read here. KSP's database also loads the models, textures and
            // sounds under GameData.
            var files = new List<string>(Directory.GetFiles(folder, "*.cfg", SearchOption.AllDirectories));
            files.Sort(StringComparer.Ordinal);
            foreach (string file in files)
                foreach (ConfigNode n in ConfigNode.Parse(File.ReadAllText(file)).Nodes) Instance.roots.Add(n);
        }
    }

    internal IEnumerable<ConfigNode> All => roots;
    public ConfigNode[] GetConfigNodes(string typeName) => roots.FindAll(n => n.name == typeName).ToArray();
    /// <summary>
    /// This always gives null in this stub, unlike KSP, which returns the audio clip loaded under
    /// that URL.
    /// </summary>
    public AudioClip GetAudioClip(string url) => null;
}

public class AvailablePart
{
    public string name;
    public string title;
    public ConfigNode partConfig;
    public Part partPrefab;
}

public static class PartLoader
{
    public static readonly List<AvailablePart> LoadedPartsList = new List<AvailablePart>();

    public static AvailablePart getPartInfoByName(string partName) => LoadedPartsList.Find(p => p.name == partName);

    /// <summary>Makes an AvailablePart, with an inactive prefab, for every PART node in the database.</summary>
    internal static void CompileParts()
    {
        LoadedPartsList.Clear();
        foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("PART"))
        {
            var ap = new AvailablePart
            {
                name = node.GetValue("name")?.Replace('_', '.'),
                title = node.GetValue("title") ?? node.GetValue("name"),
                partConfig = node
            };
            LoadedPartsList.Add(ap);
            ap.partPrefab = Make(ap, true);
        }
    }

    /// <summary>Makes a part from its AvailablePart: a GameObject with a "model" child holding a
    /// placeholder renderer and collider, and one PartModule per MODULE node, in order, loaded from it.</summary>
    public static Part Instantiate(AvailablePart ap) => Make(ap, false);

    static Part Make(AvailablePart ap, bool prefab)
    {
        var go = new GameObject(ap.name);
        if (prefab) { go.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(go); }
        // Every part gets the same empty placeholder mesh and box collider. The part's MODEL and
        // mesh entries are ignored, while KSP builds the part from its model files.
        var model = new GameObject("model");
        model.transform.SetParent(go.transform, false);
        var placeholder = new GameObject("placeholder");
        placeholder.transform.SetParent(model.transform, false);
        placeholder.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "placeholder" };
        placeholder.AddComponent<MeshRenderer>();
        Part part = go.AddComponent<Part>();
        part.partInfo = ap;
        part.collider = placeholder.AddComponent<BoxCollider>();
        ConfigNode cfg = ap.partConfig;
        cfg.TryGetValue("mass", ref part.mass);
        foreach (ConfigNode r in cfg.GetNodes("RESOURCE"))
        {
            var res = new PartResource { resourceName = r.GetValue("name") };
            r.TryGetValue("amount", ref res.amount);
            r.TryGetValue("maxAmount", ref res.maxAmount);
            part.Resources.list.Add(res);
        }
        foreach (ConfigNode m in cfg.GetNodes("MODULE"))
        {
            PartModule pm = part.AddModule(m.GetValue("name"));
            if (pm == null) continue;
            LoadFields(pm, m);
            pm.OnLoad(m);
        }
        return part;
    }

    internal static Type ModuleType(string className)
    {
        foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            foreach (Type t in SafeTypes(asm))
                if (t.Name == className && typeof(PartModule).IsAssignableFrom(t) && !t.IsAbstract) return t;
        return null;
    }

    internal static Type[] SafeTypes(Assembly asm)
    {
        try { return asm.GetTypes(); }
        catch (ReflectionTypeLoadException e) { return Array.FindAll(e.Types, t => t != null); }
    }

    /// <summary>Sets each [KSPField] the node names, parsed with the invariant culture.</summary>
    static void LoadFields(PartModule pm, ConfigNode node)
    {
        foreach (BaseField f in pm.Fields.All)
        {
            string v = node.GetValue(f.name);
            if (v != null) f.SetValue(v);
        }
    }
}
