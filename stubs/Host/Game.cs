// The host's own work, standing in for the game itself: it loads the game folder's configs, loads a
// scene and starts its [KSPAddon] classes, builds parts from PART configs, loads and saves crafts,
// runs frames and takes the user's input. example/ and tests/ drive the plug-in through it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GameHost
{
    public static class Game
    {
        private static readonly List<GameObject> sceneObjects = new List<GameObject>();
        private static Vector2? press;

        /// <summary>Loads every cfg file under GAME_FOLDER/GameData in name order, and a blank texture
        /// for each png, as the game does at start; a PluginData folder is a plug-in's own and is left
        /// alone.</summary>
        public static void LoadGameFolder(string folder)
        {
            KSPUtil.ApplicationRootPath = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
            string data = Path.Combine(KSPUtil.ApplicationRootPath, "GameData");
            GameDatabase db = new GameDatabase();
            foreach (string f in Directory.GetFiles(data, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
            {
                string url = f.Substring(data.Length + 1).Replace('\\', '/');
                if (url.Contains("/PluginData/")) continue;
                if (url.EndsWith(".cfg")) db.nodes.AddRange(ConfigNode.Load(f).nodes);
                else if (url.EndsWith(".png")) db.textures[url.Substring(0, url.Length - 4)] = new Texture2D(1, 1) { name = url };
            }
            GameDatabase.Instance = db;
        }

        /// <summary>The types of the game and of every loaded plug-in built against it.</summary>
        private static IEnumerable<Type> PluginTypes()
        {
            Assembly game = typeof(Game).Assembly;
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a == game || a.GetReferencedAssemblies().Any(n => n.Name == game.GetName().Name))
                .SelectMany(a => a.GetTypes());
        }

        /// <summary>Leaves the scene before (its addons and parts are destroyed), then starts each
        /// [KSPAddon] class that fits the new one and makes the toolbar ready.</summary>
        public static void LoadScene(bool editor)
        {
            ApplicationLauncher.Ready = false;
            foreach (GameObject o in sceneObjects) Object.Destroy(o);
            sceneObjects.Clear();
            Mouse.HoveredPart = null;
            EditorLogic.SelectedPart = null;
            HighLogic.LoadedScene = editor ? GameScenes.EDITOR : GameScenes.FLIGHT;
            EditorLogic.fetch = editor ? new EditorLogic() : null;
            FlightGlobals.ActiveVessel = editor ? null : new Vessel();
            KSPAddon.Startup startup = editor ? KSPAddon.Startup.EditorAny : KSPAddon.Startup.Flight;
            foreach (Type t in PluginTypes())
            {
                KSPAddon addon = (KSPAddon)Attribute.GetCustomAttribute(t, typeof(KSPAddon));
                if (addon == null || addon.startup != startup) continue;
                GameObject go = new GameObject(t.Name);
                sceneObjects.Add(go);
                Object.Message(go.AddComponent(t), "Start");
            }
            if (ApplicationLauncher.Instance == null) ApplicationLauncher.Instance = new ApplicationLauncher();
            ApplicationLauncher.Ready = true;
            GameEvents.onGUIApplicationLauncherReady.Fire();
        }

        /// <summary>The editor's ship or the flight's vessel.</summary>
        public static List<Part> Parts
        {
            get
            {
                if (HighLogic.LoadedSceneIsEditor) return EditorLogic.fetch.ship.parts;
                if (HighLogic.LoadedSceneIsFlight) return FlightGlobals.ActiveVessel.parts;
                throw new InvalidOperationException("no scene loaded");
            }
        }

        public static Part PartAt(int index)
        {
            if (index < 0 || index >= Parts.Count) throw new ArgumentException("no part " + index);
            return Parts[index];
        }

        /// <summary>A part from its PART config: a model with the config's MATERIAL, and each MODULE
        /// created by its type name with the config's values loaded.</summary>
        public static Part BuildPart(string name)
        {
            ConfigNode cfg = GameDatabase.Instance.GetConfigNodes("PART").FirstOrDefault(n => n.GetValue("name") == name);
            if (cfg == null) throw new ArgumentException("no PART config " + name);
            ConfigNode[] modules = cfg.GetNodes("MODULE");
            List<Type> plugin = PluginTypes().ToList();
            Type[] types = modules.Select(n => plugin.FirstOrDefault(t => t.Name == n.GetValue("name")
                && typeof(PartModule).IsAssignableFrom(t)) ?? throw new ArgumentException("no module " + n.GetValue("name"))).ToArray();
            GameObject go = new GameObject(name);
            Part part = go.AddComponent<Part>();
            part.partInfo = new AvailablePart { name = name, title = cfg.GetValue("title"), partConfig = cfg };
            GameObject model = new GameObject("model");
            model.transform.SetParent(go.transform);
            model.AddComponent<Renderer>();
            Rebuild(part);
            for (int i = 0; i < modules.Length; i++)
            {
                PartModule m = (PartModule)go.AddComponent(types[i]);
                m.part = part;
                part.Modules.Add(m);
                LoadModule(m, modules[i]);
            }
            return part;
        }

        /// <summary>The node's values go into the module's [KSPField]s; the module reads the rest in
        /// OnLoad.</summary>
        private static void LoadModule(PartModule m, ConfigNode node)
        {
            foreach (FieldInfo f in Fields(m))
            {
                string v = node.GetValue(f.Name);
                if (v != null) f.SetValue(m, Convert.ChangeType(v, f.FieldType, CultureInfo.InvariantCulture));
            }
            m.OnLoad(node);
        }

        /// <summary>The module's [KSPField]s.</summary>
        private static IEnumerable<FieldInfo> Fields(PartModule m)
        {
            return m.GetType().GetFields().Where(f => f.GetCustomAttribute<KSPField>() != null);
        }

        /// <summary>Gives the part's own model fresh materials, with the properties and start values
        /// of its config's MATERIAL node, as a rebuilt mesh has.</summary>
        public static void Rebuild(Part part)
        {
            Material m = new Material();
            foreach (ConfigNode cfg in part.partInfo.partConfig.GetNodes("MATERIAL"))
                foreach (KeyValuePair<string, string> v in cfg.values) m.values[Shader.PropertyToID(v.Key)] = Parse(v.Value);
            OwnRenderers(part)[0].materials = new[] { m };
        }

        /// <summary>The renderers of the part's own model, not those of the parts attached below.</summary>
        private static Renderer[] OwnRenderers(Part part)
        {
            return part.GetComponentsInChildren<Renderer>(true).Where(r => r.GetComponentInParent<Part>() == part).ToArray();
        }

        public static Material[] Materials(Part part) { return OwnRenderers(part).SelectMany(r => r.materials).ToArray(); }

        /// <summary>Puts each of the node's values that the part's own materials have as a property.</summary>
        internal static void SetValues(Part part, ConfigNode node)
        {
            foreach (Material m in Materials(part))
                foreach (KeyValuePair<string, string> v in node.values)
                {
                    int id = Shader.PropertyToID(v.Key);
                    if (m.HasProperty(id)) m.values[id] = Parse(v.Value);
                }
        }

        /// <summary>"r,g,b[,a]" is a colour, anything else a number.</summary>
        private static object Parse(string s)
        {
            float[] f = s.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            return f.Length == 1 ? (object)f[0] : new Color(f[0], f[1], f[2], f.Length > 3 ? f[3] : 1f);
        }

        /// <summary>Loads a craft (PART nodes in order, each naming its PART config, its parent and
        /// symmetry counterparts by index, with saved MODULE values) into the scene's ship or vessel,
        /// then starts its modules.</summary>
        public static void LoadCraft(string path)
        {
            List<Part> parts = Parts;
            ConfigNode craft = ConfigNode.Load(path);
            if (craft == null) throw new FileNotFoundException("no craft " + path);
            foreach (Part p in parts) Object.Destroy(p.gameObject);
            parts.Clear();
            ConfigNode[] nodes = craft.GetNodes("PART");
            foreach (ConfigNode n in nodes)
            {
                Part p = BuildPart(n.GetValue("part"));
                sceneObjects.Add(p.gameObject);
                ConfigNode[] saved = n.GetNodes("MODULE");
                for (int i = 0; i < saved.Length && i < p.Modules.Count; i++)
                    if (saved[i].GetValue("name") == p.Modules[i].GetType().Name) LoadModule(p.Modules[i], saved[i]);
                parts.Add(p);
            }
            for (int i = 0; i < nodes.Length; i++)
            {
                string parent = nodes[i].GetValue("parent");
                if (parent != null)
                {
                    parts[i].parent = parts[int.Parse(parent)];
                    parts[i].parent.children.Add(parts[i]);
                    parts[i].transform.SetParent(parts[i].parent.transform);
                }
                foreach (string s in nodes[i].GetValues("sym")) parts[i].symmetryCounterparts.Add(parts[int.Parse(s)]);
            }
            PartModule.StartState state = HighLogic.LoadedSceneIsEditor ? PartModule.StartState.Editor : PartModule.StartState.Flying;
            foreach (Part p in parts) foreach (PartModule m in p.Modules) m.OnStart(state);
            foreach (Part p in parts) foreach (PartModule m in p.Modules) m.OnStartFinished(state);
        }

        /// <summary>Saves the ship or vessel as LoadCraft reads it, with every persistent [KSPField].</summary>
        public static void SaveCraft(string path)
        {
            List<Part> parts = Parts;
            ConfigNode craft = new ConfigNode();
            foreach (Part p in parts)
            {
                ConfigNode n = craft.AddNode("PART");
                n.AddValue("part", p.partInfo.name);
                if (p.parent != null) n.AddValue("parent", parts.IndexOf(p.parent));
                foreach (Part s in p.symmetryCounterparts) n.AddValue("sym", parts.IndexOf(s));
                foreach (PartModule m in p.Modules)
                {
                    ConfigNode mn = n.AddNode("MODULE");
                    mn.AddValue("name", m.GetType().Name);
                    foreach (FieldInfo f in Fields(m))
                        if (f.GetCustomAttribute<KSPField>().isPersistant) mn.AddValue(f.Name, f.GetValue(m));
                }
            }
            craft.Save(path);
        }

        /// <summary>One frame: Update on each live behaviour, OnGUI with the frame's input, then the
        /// coroutines waiting for the end of the frame.</summary>
        public static void Frame()
        {
            foreach (MonoBehaviour b in MonoBehaviour.live.ToArray()) if (!b.destroyed) Object.Message(b, "Update");
            Event.current = new Event { type = press.HasValue ? EventType.MouseDown : EventType.Repaint, mousePosition = press ?? default(Vector2) };
            GUIRecord.drawn = new List<GUIControl>();
            foreach (MonoBehaviour b in MonoBehaviour.live.ToArray()) if (!b.destroyed) Object.Message(b, "OnGUI");
            press = null;
            GUIRecord.clicks.Clear();
            GUIRecord.typed.Clear();
            IEnumerator[] waiting = MonoBehaviour.endOfFrame.ToArray();
            MonoBehaviour.endOfFrame.Clear();
            foreach (IEnumerator r in waiting) MonoBehaviour.Step(r);
            Input.mouseDown = false;
            Input.key = KeyCode.None;
        }

        /// <summary>The controls drawn in the last frame.</summary>
        public static List<GUIControl> Window { get { return GUIRecord.drawn; } }

        // ---- the user's input for the next frame ----

        public static void ClickButton()
        {
            ApplicationLauncher.AppScenes scene = HighLogic.LoadedSceneIsEditor
                ? ApplicationLauncher.AppScenes.VAB | ApplicationLauncher.AppScenes.SPH : ApplicationLauncher.AppScenes.FLIGHT;
            ApplicationLauncherButton b = ApplicationLauncher.Instance == null ? null
                : ApplicationLauncher.Instance.buttons.FirstOrDefault(x => (x.scenes & scene) != 0);
            if (b == null) throw new InvalidOperationException("no toolbar button");
            b.Click();
        }

        public static void Click(string text)
        {
            int index = Window.FindIndex(c => c.text == text && (c.kind == "button" || c.kind == "toggle" || c.kind == "toolbar"));
            if (index < 0) throw new ArgumentException("no button, toggle or toolbar segment '" + text + "' in the window");
            Click(index);
        }

        public static void Click(int index)
        {
            Control(index, "button", "toggle", "toolbar");
            GUIRecord.clicks.Add(index);
        }

        /// <summary>Text for a text field, or a number for a slider.</summary>
        public static void Type(int index, string text)
        {
            if (Control(index, "textfield", "slider").kind == "slider") float.Parse(text, CultureInfo.InvariantCulture);
            GUIRecord.typed[index] = text;
        }

        /// <summary>A press at fraction x, y of a drawn area.</summary>
        public static void Drag(int index, float x, float y)
        {
            Rect r = Control(index, "area").rect;
            press = new Vector2(r.x + x * r.width, r.y + y * r.height);
        }

        private static GUIControl Control(int index, params string[] kinds)
        {
            if (index < 0 || index >= Window.Count || !kinds.Contains(Window[index].kind))
                throw new ArgumentException("no such " + string.Join(" or ", kinds) + " in the window");
            return Window[index];
        }

        public static void Key(KeyCode key) { Input.key = key; }

        /// <summary>A left click at a screen pixel (0, 0 at the bottom left).</summary>
        public static void MouseClick(float x, float y)
        {
            Input.mousePosition = new Vector3(x, y, 0f);
            Input.mouseDown = true;
        }

        public static void FillScreen(Color c)
        {
            for (int i = 0; i < Screen.frame.Length; i++) Screen.frame[i] = c;
        }

        // ---- what the user reads ----

        /// <summary>Part N: name, parent, symmetry, each module's [KSPField]s, its material values.</summary>
        public static string Describe(int index)
        {
            Part p = PartAt(index);
            List<string> s = new List<string> { index + " " + p.partInfo.name,
                "parent " + (p.parent == null ? "-" : Parts.IndexOf(p.parent).ToString()),
                "sym " + string.Join(",", p.symmetryCounterparts.Select(x => Parts.IndexOf(x))) };
            foreach (PartModule m in p.Modules)
                s.Add(m.GetType().Name + string.Concat(Fields(m).Select(f => " " + f.Name + "=" + Format(f.GetValue(m)))));
            foreach (Material m in Materials(p))
                s.Add("material" + string.Concat(m.values.Select(v => " " + Shader.names[v.Key] + "=" + Format(v.Value))));
            return string.Join(" | ", s);
        }

        private static string Format(object v)
        {
            if (v is float) return ((float)v).ToString("0.###", CultureInfo.InvariantCulture);
            if (v is Color) { Color c = (Color)v; return Format(c.r) + "," + Format(c.g) + "," + Format(c.b); }
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
    }
}
