/*
 * Checks the repair cascade through the game's own entry point, Player.Repair. A test writes
 * settings if it needs them, loads the plug-in with Load, lines walls up along the x axis with
 * Wall and triggers a repair with RepairAs. It then runs frames with RunUntilDone or RunFrame
 * before reading health, place-effect counts and stamina. Walls start at 40 of 100 health, so 0.4
 * means untouched and 1 means repaired. The constructor deletes the settings file. Dispose
 * destroys every object made through Make, the loader included, which removes the plug-in's
 * patches, and clears the local player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ContagiousRepair;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The plug-in's patches and the engine stand-in's world are shared, so the tests stay in one
// class, which xunit runs one test at a time, and each test destroys what it made.
public sealed class ContagiousRepairTests : IDisposable
{
    /// <summary>
    /// The same relative path the BaseUnityPlugin stub builds from the plug-in's GUID.
    /// </summary>
    private const string SettingsPath = "BepInEx/config/" + ContagiousRepairPlugin.PluginGuid + ".cfg";

    /// <summary>
    /// Holds every object made through Make; Dispose destroys each one and its children, so no wall
    /// or player stays in the next test's world.
    /// </summary>
    private readonly List<GameObject> _made = new List<GameObject>();

    public ContagiousRepairTests()
    {
        // Deleting the file means every setting starts at its default unless the test's Load
        // writes one.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
        File.Delete(SettingsPath);
    }

    public void Dispose()
    {
        foreach (GameObject gameObject in _made)
        {
            UnityEngine.Object.Destroy(gameObject);
        }

        // The static local player outlives the destroyed objects, so it is cleared by hand.
        Player.m_localPlayer = null;
    }

    [Fact]
    public void LoadingBindsTheSettingsFilePatchesAndLogsAndDestroyingUnpatches()
    {
        // Output is captured only around Load, because the log stub writes to the console.
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        GameObject loader = Load();
        Console.SetOut(console);

        string settings = File.ReadAllText(SettingsPath);
        // The file was deleted in the constructor, so Bind wrote each of these defaults to it.
        foreach (string entry in new[] { "Enabled = True", "PropagationDelay = 0.12", "TouchPadding = 0.09",
            "MaxPiecesPerCascade = 250", "UseStamina = True", "StaminaPerRepair = 1" })
        {
            Assert.Contains(entry, settings);
        }

        Assert.Contains("Contagious Repair 1.0.2 loaded.", log.ToString());
        Assert.Contains(ContagiousRepairPlugin.PluginGuid, PatchOwners(typeof(Player)));
        Assert.Contains(ContagiousRepairPlugin.PluginGuid, PatchOwners(typeof(WearNTear)));

        // Destroying the loader sends OnDestroy to the plug-in, after which neither Repair method
        // lists its GUID as a patch owner.
        UnityEngine.Object.Destroy(loader);

        Assert.DoesNotContain(ContagiousRepairPlugin.PluginGuid, PatchOwners(typeof(Player)));
        Assert.DoesNotContain(ContagiousRepairPlugin.PluginGuid, PatchOwners(typeof(WearNTear)));
    }

    [Fact]
    public void ManualRepairOfADamagedHoveredPieceRepairsItsTouchingNeighbour()
    {
        Load();
        // The wall at x = 1 touches the repaired wall at x = 0.
        WearNTear neighbour = Wall(1f);

        RepairAs(Wall(0f));
        RunUntilDone();

        Assert.Equal(1f, neighbour.GetHealthPercentage());
    }

    /// <summary>
    /// Three cases: the hovered wall is already full, so WearNTear.Repair returns false; the
    /// repairer is not the local player; the settings disable the plug-in. In each case the
    /// neighbour stays at 0.4.
    /// </summary>
    [Theory]
    [InlineData(100f, true, "")]
    [InlineData(40f, false, "")]
    [InlineData(40f, true, "[General]\nEnabled = false")]
    public void NoCascadeFromAFullPieceAnotherPlayerOrWhileDisabled(float hoveredHealth, bool byLocalPlayer, string settings)
    {
        Load(settings);
        WearNTear neighbour = Wall(1f);

        RepairAs(Wall(0f, hoveredHealth), byLocalPlayer);
        RunUntilDone();

        Assert.Equal(0.4f, neighbour.GetHealthPercentage());
    }

    [Fact]
    public void WavesArePropagationDelayApart()
    {
        Load("[General]\nPropagationDelay = 2");
        WearNTear firstRing = Wall(1f);
        WearNTear secondRing = Wall(2f);

        RepairAs(Wall(0f));
        // With a delay of 2, the first one-second frame leaves ring one at 0.4. The second frame
        // reaches t = 2 and repairs it. Ring two waits until t = 4, after the following two-second
        // frame.
        MonoBehaviour.RunFrame(1f);
        Assert.Equal(0.4f, firstRing.GetHealthPercentage());
        MonoBehaviour.RunFrame(1f);
        Assert.Equal(1f, firstRing.GetHealthPercentage());
        Assert.Equal(0.4f, secondRing.GetHealthPercentage());
        MonoBehaviour.RunFrame(2f);
        Assert.Equal(1f, secondRing.GetHealthPercentage());
    }

    [Fact]
    public void OnlyPiecesWhoseStationHasTheSameNameJoin()
    {
        Load();
        // A different station name keeps this wall out, and the wall behind it at x = 2, which
        // touches only this one, is never reached.
        WearNTear otherStation = Wall(1f, station: "$piece_stonecutter");
        WearNTear behindOtherStation = Wall(2f);
        // Pieces with no station match each other: repairing this one brings its neighbour at x =
        // 11 to full.
        WearNTear noStation = Wall(10f, station: null);
        WearNTear noStationNeighbour = Wall(11f, station: null);

        RepairAs(Wall(0f));
        RepairAs(noStation);
        RunUntilDone();

        Assert.Equal(0.4f, otherStation.GetHealthPercentage());
        Assert.Equal(0.4f, behindOtherStation.GetHealthPercentage());
        Assert.Equal(1f, noStationNeighbour.GetHealthPercentage());
    }

    [Fact]
    public void CascadePassesThroughFullPiecesAndFindsPiecesByChildColliders()
    {
        Load();
        WearNTear full = Wall(1f, 100f);
        WearNTear beyond = Wall(2f);
        // With its own box off, only the child's collider at the same spot can bring this wall
        // into range.
        beyond.GetComponent<BoxCollider>().enabled = false;
        GameObject child = new GameObject("Collider");
        child.transform.position = beyond.transform.position;
        child.AddComponent<BoxCollider>();
        child.transform.SetParent(beyond.transform);

        RepairAs(Wall(0f));
        RunUntilDone();

        Assert.Equal(1f, beyond.GetHealthPercentage());
        // The place effect plays once for the repaired wall and never for the full wall at x = 1,
        // which the cascade still crosses.
        Assert.Equal(1, beyond.GetComponent<Piece>().m_placeEffect.TimesPlayed);
        Assert.Equal(0, full.GetComponent<Piece>().m_placeEffect.TimesPlayed);
    }

    [Fact]
    public void MaxPiecesPerCascadeEndsTheCascade()
    {
        Load("[General]\nMaxPiecesPerCascade = 3");
        Wall(-1f, station: "$piece_stonecutter");
        WearNTear last = Wall(2f);
        WearNTear beyondLimit = Wall(3f);
        Wall(1f);

        RepairAs(Wall(0f));
        RunUntilDone();

        // With a limit of 3, the wall at x = 2 is still repaired and the next one along the row at
        // x = 3 is not.
        Assert.Equal(1f, last.GetHealthPercentage());
        Assert.Equal(0.4f, beyondLimit.GetHealthPercentage());
    }

    /// <summary>
    /// Walls at x = 1 and 3 are damaged and the one at x = 2 is full. Cost 2 from 100 gives 100 - 2
    /// - 2 = 96, so the full wall costs nothing. With 3 stamina, one repair leaves 1, too little
    /// for the wall at x = 3. A negative cost and a disabled cost both repair with 0 stamina and
    /// leave it at 0.
    /// </summary>
    [Theory]
    [InlineData("[Stamina]\nStaminaPerRepair = 2", 100f, 1f, 96f)]
    [InlineData("[Stamina]\nStaminaPerRepair = 2", 3f, 0.4f, 1f)]
    [InlineData("[Stamina]\nStaminaPerRepair = -5", 0f, 1f, 0f)]
    [InlineData("[Stamina]\nUseStamina = false", 0f, 1f, 0f)]
    public void EachRepairedNeighbourCostsStamina(string settings, float stamina, float lastHealth, float staminaLeft)
    {
        Load(settings);
        Wall(1f);
        Wall(2f, 100f);
        WearNTear last = Wall(3f);

        Player player = RepairAs(Wall(0f), stamina: stamina);
        RunUntilDone();

        Assert.Equal(lastHealth, last.GetHealthPercentage());
        Assert.Equal(staminaLeft, player.GetStamina());
    }

    [Fact]
    public void CascadeStopsWithoutALocalPlayer()
    {
        Load();
        WearNTear neighbour = Wall(1f);

        RepairAs(Wall(0f));
        // Cleared after the manual repair but before any frame runs, and the neighbour is never
        // repaired.
        Player.m_localPlayer = null;
        RunUntilDone();

        Assert.Equal(0.4f, neighbour.GetHealthPercentage());
    }

    // Settings are written the way a user writes them, before the loader creates the plug-in.
    private GameObject Load(string settings = null)
    {
        if (settings != null)
        {
            // Written before the plug-in is added, because its settings are bound when it loads,
            // in the [section] and key = value lines the ConfigFile stub reads.
            File.WriteAllText(SettingsPath, settings);
        }

        GameObject loader = Make("Loader");
        loader.AddComponent<ContagiousRepairPlugin>();
        return loader;
    }

    // Each wall gets a station object of its own, so pieces match by the station's name alone.
    private WearNTear Wall(float x, float health = 40f, string station = "$piece_workbench")
    {
        GameObject gameObject = Make("Wall");
        gameObject.transform.position = new Vector3(x, 0f, 0f);
        gameObject.AddComponent<BoxCollider>();
        WearNTear wearNTear = gameObject.AddComponent<WearNTear>();
        wearNTear.m_currentHealth = health;
        Piece piece = gameObject.AddComponent<Piece>();

        if (station != null)
        {
            piece.m_craftingStation = Make("Station").AddComponent<CraftingStation>();
            piece.m_craftingStation.m_name = station;
        }

        return wearNTear;
    }

    // The repairer hovers the target and calls the game's Player.Repair, which the plug-in patches.
    private Player RepairAs(WearNTear target, bool byLocalPlayer = true, float stamina = 100f)
    {
        // A new local player is made on each call, so after two calls the second one is the local
        // player.
        Player.m_localPlayer = Make("Player").AddComponent<Player>();
        Player.m_localPlayer.m_stamina = stamina;
        // When byLocalPlayer is false, another player repairs while the new one stays local.
        Player repairer = byLocalPlayer ? Player.m_localPlayer : Make("Other player").AddComponent<Player>();
        repairer.m_hoveringPiece = target.GetComponent<Piece>();
        repairer.Repair();
        return Player.m_localPlayer;
    }

    private GameObject Make(string name)
    {
        GameObject gameObject = new GameObject(name);
        _made.Add(gameObject);
        return gameObject;
    }

    private static IEnumerable<string> PatchOwners(Type type)
    {
        // Harmony returns null patch info for a method that was never patched, and that case reads
        // as no owners.
        return (IEnumerable<string>)Harmony.GetPatchInfo(AccessTools.Method(type, "Repair"))?.Owners ?? Array.Empty<string>();
    }

    private static void RunUntilDone()
    {
        while (MonoBehaviour.AnyCoroutineRunning)
        {
            // Half-second frames run until no coroutine is left, so a routine that never ends
            // would keep the test running.
            MonoBehaviour.RunFrame(0.5f);
        }
    }
}
