// Stand-in for the game's ConfigNode: a named node of key = value pairs and child nodes, read from and
// written to the game's cfg text (NAME { key = value ... }, nested nodes, // comments).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

public class ConfigNode
{
    public string name;
    internal readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    internal readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() { }
    public ConfigNode(string name) { this.name = name; }

    public string GetValue(string name)
    {
        foreach (KeyValuePair<string, string> v in values) if (v.Key == name) return v.Value;
        return null;
    }

    internal string[] GetValues(string name)
    {
        return values.Where(v => v.Key == name).Select(v => v.Value).ToArray();
    }

    public ConfigNode[] GetNodes(string name) { return nodes.Where(n => n.name == name).ToArray(); }
    public ConfigNode[] GetNodes() { return nodes.ToArray(); }

    public ConfigNode AddNode(string name)
    {
        ConfigNode n = new ConfigNode(name);
        nodes.Add(n);
        return n;
    }

    public void AddValue(string name, object value)
    {
        values.Add(new KeyValuePair<string, string>(name, Convert.ToString(value, CultureInfo.InvariantCulture)));
    }

    /// <summary>The file's top-level values and nodes under one root node, or null without the file.</summary>
    public static ConfigNode Load(string path)
    {
        if (!File.Exists(path)) return null;
        ConfigNode root = new ConfigNode("root");
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        open.Push(root);
        string pending = "";
        foreach (string raw in File.ReadAllLines(path))
        {
            int comment = raw.IndexOf("//", StringComparison.Ordinal);
            // Braces split a line, so NAME { key = value } may stand on one.
            foreach (string piece in Regex.Split(comment >= 0 ? raw.Substring(0, comment) : raw, "([{}])"))
            {
                string s = piece.Trim();
                int eq = s.IndexOf('=');
                if (s == "{") { open.Push(open.Peek().AddNode(pending)); pending = ""; }
                else if (s == "}") { if (open.Count > 1) open.Pop(); }
                else if (eq >= 0) open.Peek().values.Add(new KeyValuePair<string, string>(s.Substring(0, eq).Trim(), s.Substring(eq + 1).Trim()));
                else if (s.Length > 0) pending = s;
            }
        }
        return root;
    }

    /// <summary>Writes this node's values and nodes as the file's top level.</summary>
    public void Save(string path)
    {
        StringBuilder sb = new StringBuilder();
        Write(sb, "");
        File.WriteAllText(path, sb.ToString());
    }

    private void Write(StringBuilder sb, string indent)
    {
        foreach (KeyValuePair<string, string> v in values) sb.Append(indent).Append(v.Key).Append(" = ").Append(v.Value).Append('\n');
        foreach (ConfigNode n in nodes)
        {
            sb.Append(indent).Append(n.name).Append('\n').Append(indent).Append("{\n");
            n.Write(sb, indent + "\t");
            sb.Append(indent).Append("}\n");
        }
    }
}
