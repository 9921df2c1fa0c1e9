// Stand-in for the Unity engine's object model: objects, game objects in their transform tree,
// components, behaviours with coroutines, renderers, materials, shaders and textures. Nothing is
// drawn; the host (GameHost.Game) runs the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        /// <summary>Destroys a game object with its children and components, or one component, whose
        /// OnDestroy runs.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null || obj.destroyed) return;
            obj.destroyed = true;
            GameObject go = obj as GameObject;
            if (go != null)
            {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.components.ToArray()) Destroy(c);
                go.transform.SetParent(null);
                return;
            }
            Component comp = obj as Component;
            if (comp == null) return;
            comp.gameObject.components.Remove(comp);
            MonoBehaviour.live.Remove(comp as MonoBehaviour);
            Message(comp, "OnDestroy");
        }

        /// <summary>Sends an engine message (Start, Update, OnGUI, OnDestroy) as the engine does: by
        /// name, whatever its access, declared on the type or a base type.</summary>
        internal static void Message(object target, string method)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(target, null); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                return;
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            if (c is MonoBehaviour) MonoBehaviour.live.Add((MonoBehaviour)c);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in components) if (c is T) return c as T;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        /// <summary>This object's components of type T and those of every object below it.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            List<T> found = new List<T>();
            Collect(transform, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, List<T> found) where T : class
        {
            foreach (Component c in t.gameObject.components) if (c is T) found.Add(c as T);
            foreach (Transform child in t.children) Collect(child, found);
        }

        /// <summary>The first component of type T on this object or the nearest object above it.</summary>
        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }

        public void SetParent(Transform p)
        {
            if (parent != null) parent.children.Remove(this);
            parent = p;
            if (p != null) p.children.Add(this);
        }
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        internal static readonly List<IEnumerator> endOfFrame = new List<IEnumerator>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Step(routine);
            return new Coroutine();
        }

        /// <summary>Runs a coroutine to its next yield; whatever it yields, it goes on at the end of
        /// the frame.</summary>
        internal static void Step(IEnumerator routine)
        {
            if (routine.MoveNext()) endOfFrame.Add(routine);
        }
    }

    public class Coroutine { }

    public class WaitForEndOfFrame { }

    public class Renderer : Component
    {
        public Material[] materials = new Material[0];
    }

    /// <summary>A material has the properties its shader was made with, and only those.</summary>
    public class Material : Object
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public bool HasProperty(int id) { return values.ContainsKey(id); }
        public void SetFloat(int id, float value) { if (HasProperty(id)) values[id] = value; }
        public void SetColor(int id, Color value) { if (HasProperty(id)) values[id] = value; }
        public float GetFloat(int id) { object v; return values.TryGetValue(id, out v) && v is float ? (float)v : 0f; }
        public Color GetColor(int id) { object v; return values.TryGetValue(id, out v) && v is Color ? (Color)v : Color.black; }
    }

    public static class Shader
    {
        internal static readonly List<string> names = new List<string>();

        public static int PropertyToID(string name)
        {
            int id = names.IndexOf(name);
            if (id < 0) { id = names.Count; names.Add(name); }
            return id;
        }
    }

    public class Texture : Object { }

    public enum TextureFormat { RGB24 = 3 }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        private readonly int width;
        private readonly Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            pixels = new Color[width * height];
        }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(1, 1); white.SetPixel(0, 0, Color.white); }
                return white;
            }
        }

        public void SetPixels(Color[] colors) { Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
        public void SetPixel(int x, int y, Color color) { pixels[y * width + x] = color; }
        public Color GetPixel(int x, int y) { return pixels[y * width + x]; }
        public void Apply() { }

        /// <summary>Copies a block of the screen's frame buffer (row 0 at the bottom) into this
        /// texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, Screen.frame[((int)source.y + y) * Screen.width + (int)source.x + x]);
        }
    }
}
