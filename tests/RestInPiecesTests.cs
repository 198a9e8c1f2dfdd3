using System.Linq;
using BepInEx;
using DM;
using Functions;
using Landfall.TABS;
using TABS;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class RestInPiecesTests
{
    /// <summary>
    /// Destroy only queues the objects, and the single frame afterwards removes them all, templates
    /// included. ContentDatabase.Instance then builds fresh templates on its next call, because its
    /// first base no longer tests true.
    /// </summary>
    public RestInPiecesTests()
    {
        // A new world for each test: the objects, services and templates of an earlier one go.
        foreach (GameObject gameObject in Resources.FindObjectsOfTypeAll<GameObject>())
        {
            Object.Destroy(gameObject);
        }
        Engine.Frame();
    }

    static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            Engine.Frame();
        }
    }

    static GameObject Template(string name)
    {
        return ContentDatabase.Instance().LandfallContentDatabase.UnitBases.First(b => b.name == name);
    }

    static void StartGame()
    {
        var game = new GameObject("Game");
        game.AddComponent<ServiceLocator>();
        game.AddComponent<SaveLoaderService>();
        Chainloader.LoadPlugins(typeof(GoreMechanic).Assembly);
        // As the first test checks, two frames after both services exist are enough for every
        // template to carry a GoreMechanic.
        Frames(2);
    }

    static Unit Spawn(string name, string unitBase)
    {
        var blueprint = new UnitBlueprint { Name = name, UnitBase = Template(unitBase), health = 100f };
        // The team Blue and the position x of 1 are checked on the pieces later.
        Unit unit = blueprint.Spawn(new Vector3(1f, 2f, 3f), default, Team.Blue, 1f)[0].GetComponent<Unit>();
        Engine.Frame();
        return unit;
    }

    static Unit[] Die(params Unit[] units)
    {
        foreach (Unit unit in units)
        {
            unit.data.healthHandler.Die(null);
        }
        // The stub's Die only sets Dead, so the plug-in needs these frames to react.
        Frames(2);
        // Every NoHP in the world is collected, so the pieces of all units killed together come
        // back in one array.
        return Resources.FindObjectsOfTypeAll<NoHP>().Select(p => p.GetComponent<Unit>()).ToArray();
    }

    static string Shown(Unit piece)
    {
        return string.Join(",", piece.GetComponentsInChildren<Component>().Where(c => (c is SetParent || c is Head) && c.transform.localScale.x != 0f).Select(c => c.name));
    }

    [Fact]
    public void LoadingWaitsForTheServicesThenGivesEveryUnitAGoreMechanic()
    {
        GameObject[] templates = ContentDatabase.Instance().LandfallContentDatabase.UnitBases;
        Chainloader.LoadPlugins(typeof(GoreMechanic).Assembly);
        Frames(3);
        // With no service present the plug-in adds nothing, even after three frames. The same
        // holds with only the locator.
        Assert.DoesNotContain(templates, t => t.GetComponent<GoreMechanic>());
        var game = new GameObject("Game");
        game.AddComponent<ServiceLocator>();
        Frames(3);
        Assert.DoesNotContain(templates, t => t.GetComponent<GoreMechanic>());

        game.AddComponent<SaveLoaderService>();
        Frames(2);
        Unit[] units = Resources.FindObjectsOfTypeAll<Unit>();
        // Nothing has been spawned, so every Unit in the world is a template. The counts match
        // only if each template got one.
        Assert.Equal(templates.Length, units.Length);
        Assert.All(units, u => Assert.NotNull(u.GetComponent<GoreMechanic>()));
    }

    [Fact]
    public void DeadHumanoidBreaksIntoOnePiecePerLimb()
    {
        StartGame();
        Unit unit = Spawn("Humanoid", "Stiffy");
        UnitBlueprint blueprint = unit.unitBlueprint;
        Unit[] pieces = Die(unit);

        // The dead unit itself is destroyed, while its blueprint is left unchanged. Only the
        // pieces' blueprints are excluded from the win condition.
        Assert.False(unit);
        Assert.Equal(100f, blueprint.health);
        Assert.False(blueprint.excludeFromWinCondition);
        Assert.Equal(new[] { "M_Head", "M_Torso", "M_Arm", "M_Leg" }, pieces.Select(Shown));
        foreach (Unit piece in pieces)
        {
            // A limb hidden by a zero x scale must sit under a bone that is also scaled to zero.
            Assert.All(piece.GetComponentsInChildren<SetParent>().Where(s => s.transform.localScale.x == 0f), s => Assert.Equal(0f, s.transform.parent.localScale.x));
            Assert.True(piece.data.Dead);
            Assert.True(piece.unitBlueprint.excludeFromWinCondition);
            Assert.Equal((Team.Blue, 1f), (piece.Team, piece.transform.position.x));
            Assert.Null(piece.GetComponentInChildren<GoreMechanic>());
            Assert.Null(piece.GetComponentInChildren<EyeSpawner>());
            Assert.Equal(GooglyEye.EyeState.WidePupil, piece.GetComponentInChildren<GooglyEye>().currentState);
        }
        Assert.Null(Object.FindObjectOfType<PlacementSpawnEffects>());
    }

    [Fact]
    public void DeadMammothKeepsItsOtherPartsAndItsHeadOnlyOnTheHeadPiece()
    {
        StartGame();
        Unit[] pieces = Die(Spawn("Mammoth", "Mammoth"));

        Assert.Equal(new[] { "M_Head,Tusk,BeteHead", "M_Leg,Tusk" }, pieces.Select(Shown));
    }

    [Fact]
    public void IceGiantsRaptorRidersAndAirUnitsKeepTheirBody()
    {
        StartGame();
        Unit[] units = { Spawn("Ice Giant", "IceGiant"), Spawn("RAPTOR RIDER", "Stiffy"), Spawn("Air Unit", "AirUnit") };

        Assert.Empty(Die(units));
        Assert.All(units, u => Assert.True(u));
    }

    [Fact]
    public void BlueprintWithoutUnitBaseGetsStiffy()
    {
        StartGame();
        Unit unit = Object.Instantiate(Template("Stiffy")).GetComponent<Unit>();
        unit.gameObject.SetActive(true);
        Engine.Frame();

        // The copied template's blueprint names no unit base. After one active frame it refers to
        // the Stiffy template, and it is the same object because the database is not rebuilt.
        Assert.Same(Template("Stiffy"), unit.unitBlueprint.UnitBase);
    }

    [Fact]
    public void PieceBroughtBackToHealthDiesAgain()
    {
        StartGame();
        Unit piece = Die(Spawn("Humanoid", "Stiffy"))[0];
        // Only the flag and health are reset, and one frame is enough for the piece to be dead
        // again.
        piece.data.Dead = false;
        piece.data.health = 100f;
        Engine.Frame();

        Assert.True(piece.data.Dead);
        Assert.Equal(0f, piece.data.health);
    }

    [Fact]
    public void UnitWithoutLimbsIsDestroyedWithoutPieces()
    {
        StartGame();
        Unit unit = Spawn("Humanoid", "Stiffy");
        foreach (SetParent limb in unit.GetComponentsInChildren<SetParent>())
        {
            // Only the limb names change here. With them renamed, the unit still dies and is
            // destroyed, but no pieces come back.
            limb.name = "Limb";
        }

        Assert.Empty(Die(unit));
        Assert.False(unit);
    }
}
