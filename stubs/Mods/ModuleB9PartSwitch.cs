// Stand-in for the part-switch mod's switch module, which the plug-in reaches only by reflection: its
// moduleID, its subtypes (the SUBTYPE nodes of its config), and SwitchSubtype, which makes a subtype
// current, keeps it in a persistent field and puts the subtype's material values on the part's model.
using System.Collections.Generic;
using UnityEngine;

public class ModuleB9PartSwitch : PartModule
{
    [KSPField]
    public string moduleID;

    [KSPField(isPersistant = true)]
    public string currentSubtypeName;

    public List<PartSubtype> subtypes = new List<PartSubtype>();

    public override void OnLoad(ConfigNode node)
    {
        foreach (ConfigNode n in node.GetNodes("SUBTYPE")) subtypes.Add(new PartSubtype { Name = n.GetValue("name"), values = n });
        if (currentSubtypeName == null && subtypes.Count > 0) currentSubtypeName = subtypes[0].Name;
    }

    public override void OnStart(StartState state)
    {
        PartSubtype current = subtypes.Find(s => s.Name == currentSubtypeName);
        if (current != null) GameHost.Game.SetValues(part, current.values);
    }

    /// <summary>Switching to the current subtype changes nothing.</summary>
    public void SwitchSubtype(string name)
    {
        PartSubtype st = subtypes.Find(s => s.Name == name);
        if (st == null) { Debug.LogError("[B9PartSwitch] no subtype " + name + " on " + part.partInfo.name); return; }
        if (name == currentSubtypeName) return;
        currentSubtypeName = name;
        GameHost.Game.SetValues(part, st.values);
    }
}

public class PartSubtype
{
    public string Name { get; internal set; }
    internal ConfigNode values;
}
