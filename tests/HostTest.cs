/*
 * Base class for the host tests. Each test runs its own GameHost in a fresh temporary folder, with
 * console output captured in Log so tests can assert on logged text. The helpers spawn objects,
 * deal hits, make coins, open waves by poking a start button and deliver client reports over the
 * routed RPC. Dispose tears the host down and restores the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlroTec;
using AlroTec.Networking;
using AlroTec.Persistence;
using ExpandWorld.Prefab;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlroTec.Tests;

// Each test gets a host of its own in a new folder, with the log captured.
public abstract class HostTest : IDisposable
{
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "alrotec-tests", Guid.NewGuid().ToString("N"));
    protected readonly GameHost Host;
    protected readonly StringWriter Log = new();
    protected const string ReportRpc = "MelvotraHUD.Report.v1", SnapshotRpc = "MelvotraHUD.Snapshot.v1";
    private readonly TextWriter _out = System.Console.Out;

    protected HostTest()
    {
        // The output is redirected before the host is built so its start-up messages also land in
        // Log.
        System.Console.SetOut(Log);
        Host = new GameHost(Folder);
    }

    protected static string WorldFolder => Path.Combine(GameHost.DataDirectory, GameHost.WorldUID.ToString());

    // A server world with the mods and the plug-in loaded, and its first frames run.
    protected Plugin StartServer()
    {
        Host.StartWorld();
        Host.LoadMods();
        Plugin plugin = Host.Load<Plugin>();
        Host.Frames(0.5f);
        return plugin;
    }

    protected static ZDO SpawnZdo(string prefab, float x = 0f) => ZNetScene.instance.Spawn(prefab, new Vector3(x, 0f, 0f)).GetComponent<ZNetView>().GetZDO();
    protected static IEnumerable<Character> Creatures() => ZNetScene.instance.m_instances.Values.Select(v => v.GetComponent<Character>()).Where(c => c != null).ToList();
    protected static ZDO Zdo(Character creature) => creature.GetComponent<ZNetView>().GetZDO();
    protected static void Hit(Character creature, float damage = 50f) => creature.Damage(new HitData { m_damage = damage, m_attacker = Player.m_localPlayer });

    protected static ZDO StartButton(float x = 0f)
    {
        ZDO button = SpawnZdo("itemstandh", x);
        // This name pairs the item stand with the meadowstage keys used by the tests' Poke rules.
        button.Set("Piece.m_name", "StartButtonMeadows");
        return button;
    }

    protected static ItemDrop CoinPrefab => ZNetScene.instance.GetPrefab("Coins").GetComponent<ItemDrop>();
    protected static ItemDrop.ItemData Coins(int stack)
    {
        ItemDrop.ItemData coins = CoinPrefab.m_itemData.Clone();
        coins.m_stack = stack;
        return coins;
    }
    protected static ItemDrop Drop(ItemDrop.ItemData item, float x) => ItemDrop.DropItem(item, item.m_stack, new Vector3(x, 0f, 0f));

    // A meadows start button poked under a rule that spawns the prefab: the creature it spawned.
    protected Character WaveCreature(string prefab = "Boar", int stage = 2)
    {
        // Clearing the rules leaves this rule as the only one that can react to the poke.
        Manager.Rules.Clear();
        Manager.Rules.Add(new Rule { Prefab = "itemstandh", Type = "Poke", Args = ["ButtonHook"], Keys = ["meadowstage " + stage], Spawns = [prefab] });
        ZDO button = StartButton();
        // Creatures returns a list, so this is a snapshot taken before the poke. Single then
        // requires exactly one new creature.
        var before = Creatures();
        Manager.Poke(button);
        Host.Frames(0.3f);
        return Creatures().Except(before).Single();
    }

    // A report as a peer's client sends it over RPC.
    protected static void Deliver(long peer, Report report)
    {
        // An empty Id gets a fresh GUID and an empty Run gets the current run, so a test can set a
        // foreign run on purpose. World is always overwritten.
        report.Id = report.Id.Length == 0 ? Guid.NewGuid().ToString("N") : report.Id;
        report.World = StatsRuntime.Instance.WorldId;
        report.Run = report.Run.Length == 0 ? StatsRuntime.Instance.RunId : report.Run;
        ZRoutedRpc.instance.Deliver(peer, ReportRpc, Json.Write(report));
    }

    /// <summary>
    /// Returns an empty string when no row starts with the label and a colon.
    /// </summary>
    protected static string Row(string label) => GameHost.PanelRows().FirstOrDefault(r => r.StartsWith(label + ":")) ?? "";

    public void Dispose()
    {
        Host.Dispose();
        System.Console.SetOut(_out);
    }
}
