// The host's part: starts the game, loads the plug-in as BepInEx does, runs frames, spawns units,
// lets them die and prints what became of each.
using System;
using System.Linq;
using BepInEx;
using DM;
using Functions;
using Landfall.TABS;
using TABS;
using UnityEngine;
using Object = UnityEngine.Object;

var game = new GameObject("Game");
game.AddComponent<ServiceLocator>();
game.AddComponent<SaveLoaderService>();
// Adds each plug-in class of the assembly to a new manager object; none of them runs until
// Engine.Frame is called.
Chainloader.LoadPlugins(typeof(GoreMechanic).Assembly);
// Waits at most ten frames for a GoreMechanic to exist anywhere, including on templates and
// inactive objects. If none appears, the run goes on anyway.
for (int i = 0; i < 10 && Resources.FindObjectsOfTypeAll<GoreMechanic>().Length == 0; i++)
{
    Engine.Frame();
}

GameObject[] bases = ContentDatabase.Instance().LandfallContentDatabase.UnitBases;
Unit Spawn(string name, string unitBase)
{
    var blueprint = new UnitBlueprint { Name = name, UnitBase = bases.First(b => b.name == unitBase), health = 100f };
    return blueprint.Spawn(default, default, Team.Red, 1f)[0].GetComponent<Unit>();
}
Unit[] units =
{
    Spawn("Humanoid", "Stiffy"),
    Spawn("Mammoth", "Mammoth"),
    Spawn("Ice Giant", "IceGiant"),
    Spawn("RAPTOR RIDER", "Stiffy"),
    Spawn("Air Unit", "AirUnit"),
    // Placed from a template whose blueprint names no unit base.
    Object.Instantiate(bases[0]).GetComponent<Unit>(),
};
// The copy keeps its template's inactive flag, so it has to be activated to take part in the next
// frame.
units[5].gameObject.SetActive(true);
Engine.Frame();

foreach (Unit unit in units)
{
    // The stub's Die only marks the unit dead. The two frames after it give the plug-in time to
    // act and let the queued destroys take effect.
    unit.data.healthHandler.Die(null);
}
Engine.Frame();
Engine.Frame();

foreach (Unit unit in units)
{
    // This is read before the test below because a destroyed unit is only flagged, so its fields
    // still give the name.
    string name = unit.unitBlueprint.Name;
    if (unit)
    {
        Console.WriteLine(name + ": kept its body");
        continue;
    }
    Unit[] pieces = Resources.FindObjectsOfTypeAll<NoHP>().Select(p => p.GetComponent<Unit>()).Where(p => p.unitBlueprint.Name == name).ToArray();
    Console.WriteLine(name + ": broke into " + pieces.Length + " pieces");
    foreach (Unit piece in pieces)
    {
        var shown = piece.GetComponentsInChildren<Component>().Where(c => (c is SetParent || c is Head) && c.transform.localScale.x != 0f).Select(c => c.name);
        Console.WriteLine("  dead " + piece.data.Dead + ", shows " + string.Join(", ", shown));
    }
}
