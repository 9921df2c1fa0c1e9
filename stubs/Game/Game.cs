// Stand-in for the game's globals that the plug-in reaches: the config and texture database, events,
// the loaded scene, the editor's ship and the flight's vessel, the part under the mouse, the game
// folder, screen messages (printed to standard output) and the toolbar.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class GameDatabase
{
    public static GameDatabase Instance { get; internal set; }

    /// <summary>The top-level nodes of every cfg file under GameData.</summary>
    internal readonly List<ConfigNode> nodes = new List<ConfigNode>();
    /// <summary>A blank texture for each image file under GameData, by its path without extension.</summary>
    internal readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

    public ConfigNode[] GetConfigNodes(string typeName) { return nodes.Where(n => n.name == typeName).ToArray(); }

    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        Texture2D tex;
        return textures.TryGetValue(url, out tex) ? tex : null;
    }
}

public class EventVoid
{
    public delegate void OnEvent();
    private readonly List<OnEvent> handlers = new List<OnEvent>();

    public void Add(OnEvent handler) { handlers.Add(handler); }
    public void Remove(OnEvent handler) { handlers.Remove(handler); }
    public void Fire() { foreach (OnEvent h in handlers.ToArray()) h(); }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    private readonly List<OnEvent> handlers = new List<OnEvent>();

    public void Add(OnEvent handler) { handlers.Add(handler); }
    public void Remove(OnEvent handler) { handlers.Remove(handler); }
    public void Fire(T data) { foreach (OnEvent h in handlers.ToArray()) h(data); }
}

public static class GameEvents
{
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid();
    public static readonly EventData<ShipConstruct> onEditorShipModified = new EventData<ShipConstruct>();
}

public enum GameScenes { LOADING, EDITOR, FLIGHT }

public static class HighLogic
{
    public static GameScenes LoadedScene { get; internal set; }
    public static bool LoadedSceneIsEditor { get { return LoadedScene == GameScenes.EDITOR; } }
    public static bool LoadedSceneIsFlight { get { return LoadedScene == GameScenes.FLIGHT; } }
    public static readonly GUISkin Skin = new GUISkin();
}

public class EditorLogic
{
    public static EditorLogic fetch;
    /// <summary>The part held in the editor, if any.</summary>
    public static Part SelectedPart;
    public ShipConstruct ship = new ShipConstruct();
}

public class ShipConstruct
{
    public List<Part> parts = new List<Part>();
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel;
}

public class Vessel
{
    public List<Part> parts = new List<Part>();
}

public static class Mouse
{
    public static Part HoveredPart;
}

public static class KSPUtil
{
    public static string ApplicationRootPath;
}

public enum ScreenMessageStyle { UPPER_LEFT }

public static class ScreenMessages
{
    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        Console.WriteLine(message);
    }
}

public delegate void Callback();

namespace KSP.UI.Screens
{
    public class ApplicationLauncher
    {
        [Flags]
        public enum AppScenes { FLIGHT = 2, SPH = 4, VAB = 8 }

        public static bool Ready { get; internal set; }
        public static ApplicationLauncher Instance { get; internal set; }
        public readonly List<ApplicationLauncherButton> buttons = new List<ApplicationLauncherButton>();

        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover,
            Callback onHoverOut, Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            ApplicationLauncherButton b = new ApplicationLauncherButton { onTrue = onTrue, onFalse = onFalse, scenes = visibleInScenes, texture = texture };
            buttons.Add(b);
            return b;
        }

        public void RemoveModApplication(ApplicationLauncherButton button) { buttons.Remove(button); }
    }

    public class ApplicationLauncherButton
    {
        internal Callback onTrue, onFalse;
        public ApplicationLauncher.AppScenes scenes;
        public Texture texture;
        internal bool on;

        /// <summary>A click turns the button on (onTrue) or off (onFalse), as the toolbar does.</summary>
        internal void Click()
        {
            on = !on;
            Callback c = on ? onTrue : onFalse;
            if (c != null) c();
        }
    }
}

// The game's expansions namespace; the plug-in names it and uses nothing in it.
namespace Expansions
{
    public static class ExpansionsLoader { }
}
