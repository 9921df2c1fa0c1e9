// Stand-in for the game's parts: Part (a component on the part's object, with its modules, symmetry
// counterparts, children and config), PartModule, and the attributes the game reads off plug-in types.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Part : MonoBehaviour
{
    public readonly PartModuleList Modules = new PartModuleList();
    public List<Part> symmetryCounterparts = new List<Part>();
    public List<Part> children = new List<Part>();
    public Part parent;
    public AvailablePart partInfo;
}

public class AvailablePart
{
    public string name, title;
    public ConfigNode partConfig;
}

public class PartModuleList : List<PartModule>
{
    public T GetModule<T>() where T : PartModule
    {
        foreach (PartModule m in this) if (m is T) return (T)m;
        return null;
    }

    public List<T> GetModules<T>() where T : PartModule
    {
        List<T> found = new List<T>();
        foreach (PartModule m in this) if (m is T) found.Add((T)m);
        return found;
    }
}

public class PartModule : MonoBehaviour
{
    public enum StartState { None, Editor, Flying }

    public Part part;

    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnStart(StartState state) { }
    public virtual void OnStartFinished(StartState state) { }
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { EditorAny, Flight }

    public readonly Startup startup;

    public KSPAddon(Startup startup, bool once) { this.startup = startup; }
}

/// <summary>A module field the game loads from the part config; a persistent one is also saved with
/// the craft.</summary>
[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
    public bool isPersistant;
}
