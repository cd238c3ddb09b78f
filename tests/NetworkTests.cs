/*
 * Tests the report and snapshot protocol between clients and the server over routed RPCs. The
 * server answers a hello, binds a peer by platform account and player id, scores reported kills,
 * and refuses bad protocols, oversized payloads and foreign runs. The client keeps unacknowledged
 * reports on disk and resends them with back-off. It accepts only newer snapshots from the server
 * and caps its queue of pending reports.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlroTec.Domain;
using AlroTec.Networking;
using AlroTec.Persistence;
using BepInEx;
using Xunit;

namespace AlroTec.Tests;

public class NetworkTests : HostTest
{
    /// <summary>
    /// Filters the recorded outgoing routed RPCs by target and method.
    /// </summary>
    private static IEnumerable<(long Target, string Method, object[] Parameters)> Sent(long target, string method) => ZRoutedRpc.instance.m_outbox.Where(m => m.Target == target && m.Method == method);
    /// <summary>
    /// Snapshots come from the server's id by default; a test passes another sender to check that
    /// the client ignores it.
    /// </summary>
    private static void FromServer(Snapshot snapshot, long sender = GameHost.ServerUID) => ZRoutedRpc.instance.Deliver(sender, SnapshotRpc, Json.Write(snapshot));

    private Plugin StartClient()
    {
        Host.StartWorld(server: false);
        Host.LoadMods();
        Plugin plugin = Host.Load<Plugin>();
        Host.Frames(0.2f);
        return plugin;
    }

    [Fact]
    public void A_dedicated_server_has_no_texts_panel_or_hud_settings_and_scores_a_remote_players_kill()
    {
        Host.StartWorld(headless: true);
        Host.LoadMods();
        Plugin plugin = Host.Load<Plugin>();
        Host.AddPeer(77, 2002, "Bjorn", new ZSteamSocket("76561190000000002"));
        Player remote = Host.SpawnPlayer(2002, "Bjorn", false);
        Host.Frames(0.3f);
        // A headless server loads no texts, so the key comes back bracketed, and it builds no HUD.
        // Bind returns its own default of 0 because no scale was bound with 0.65.
        Assert.Equal("[bizarehud_kills]", Localization.instance.Localize("$bizarehud_kills"));
        Assert.Null(Hud.instance);
        Assert.Equal(0f, plugin.Config.Bind("HUD", "Scale", 0f, "").Value);

        Character boar = WaveCreature();
        // A remote player's kill is credited under its platform key, and the server's pending file
        // holds an empty list.
        boar.Damage(new HitData { m_damage = 50f, m_attacker = remote });
        Host.Frames(0.3f);
        Assert.Equal(1, StatsRuntime.Instance.State.Active.Players["Steam_76561190000000002:2002"].Kills);
        Assert.Equal("[]", File.ReadAllText(Path.Combine(WorldFolder, "server_pending.json")));
    }

    [Fact]
    public void The_server_binds_a_peer_by_platform_account_answers_it_scores_its_kills_and_shows_the_team()
    {
        StartServer();
        Host.AddPeer(77, 2002, "Bjorn", new ZPlayFabSocket("Xbox_2535400000000001"));
        Deliver(77, new Report { Kind = "hello" });
        // One hello gets exactly one snapshot, and the peer is recorded as a participant with its
        // nickname.
        Assert.Single(Sent(77, SnapshotRpc));
        Assert.Equal("Bjorn", StatsRuntime.Instance.State.Participants["Xbox_2535400000000001:2002"].Nickname);

        ZDO victim = Zdo(WaveCreature());
        victim.SetOwner(77);
        Deliver(77, new Report { Kind = "kill", Victim = victim.m_uid.ToString(), Wave = victim.GetString("bizarehud.wave"), Killer = 2002, Level = 1 });
        Host.Frames(2f);
        // The last snapshot sent to the peer carries its kill. The host's panel shows that kill
        // under Team, while Row finds the host's own Kills row, which is still 0.
        Assert.Equal(1, Json.Read<Snapshot>((string)Sent(77, SnapshotRpc).Last().Parameters[0]).Personal.Kills);
        Assert.Equal(["Personal", "Team", "Kills: 1", "Gold Earned: 0", "Score: 10"], GameHost.PanelRows()[^5..]);
        Assert.Equal("Kills: 0", Row("Kills"));
    }

    [Fact]
    public void A_client_keeps_an_unacknowledged_report_resends_it_with_back_off_and_takes_only_newer_server_snapshots()
    {
        Plugin plugin = StartClient();
        Assert.NotEmpty(Sent(GameHost.ServerUID, ReportRpc));
        string run = new('r', 32), world = GameHost.WorldUID.ToString();
        // Revision 4 is older than 5 and the revision 9 comes from a sender other than the server,
        // so both are ignored and the panel keeps 3 kills.
        FromServer(new Snapshot { World = world, Run = run, Revision = 5, Personal = new Counters { Kills = 3 } });
        FromServer(new Snapshot { World = world, Run = run, Revision = 4, Personal = new Counters { Kills = 1 } });
        FromServer(new Snapshot { World = world, Run = run, Revision = 9, Personal = new Counters { Kills = 9 } }, 55);
        Host.Frames(0.1f);
        Assert.Equal("Kills: 3", Row("Kills"));

        Character boar = ZNetScene.instance.Spawn("Boar", UnityEngine.Vector3.one).GetComponent<Character>();
        // The tags make the hit a wave kill of this run, so the client queues a report and keeps
        // it in its pending file.
        Zdo(boar).Set("bizarehud.wave", "w1");
        Zdo(boar).Set("bizarehud.run", run);
        Hit(boar);
        Host.Frames(20f);
        string pending = Path.Combine(Paths.ConfigPath, "AlroTec", "pending", GameHost.LocalPlayerID + ".json");
        Report report = Json.Read<List<Report>>(File.ReadAllText(pending)).Single();
        // Sent at once, then after 2, 2, 4 and 8 s.
        Assert.Equal(5, Sent(GameHost.ServerUID, ReportRpc).Count(m => ((string)m.Parameters[0]).Contains(report.Id)));

        // After a reload the report is still pending, read back from disk. An ack in revision 6,
        // newer than 5, empties the file.
        Host.Unload(plugin);
        Host.Load<Plugin>();
        Host.Frames(0.3f);
        Assert.Contains(report.Id, File.ReadAllText(pending));
        FromServer(new Snapshot { World = world, Run = run, Revision = 6, Ack = report.Id });
        Host.Frames(0.1f);
        Assert.Equal("[]", File.ReadAllText(pending));
    }

    [Fact]
    public void The_server_refuses_other_protocols_oversize_payloads_and_another_run_and_a_client_caps_its_queue()
    {
        StartServer();
        Host.AddPeer(77, 2002, "Bjorn", new ZSteamSocket("76561190000000002"));
        Deliver(77, new Report { Kind = "hello", Protocol = 2 });
        Assert.Contains("Unsupported statistics protocol", Log.ToString());
        // Padding past 65536 characters gets no reply at all. Only the wrong-run report below is
        // answered, with an error snapshot.
        ZRoutedRpc.instance.Deliver(77, ReportRpc, Json.Write(new Report { Kind = "hello" }) + new string(' ', 65536));
        Assert.Empty(Sent(77, SnapshotRpc));
        Deliver(77, new Report { Kind = "gold", Run = new('x', 32) });
        Assert.Contains("Wrong world/run or invalid event", Log.ToString());
        Assert.Equal("Wrong world/run or invalid event", Json.Read<Snapshot>((string)Sent(77, SnapshotRpc).Single().Parameters[0]).Error);

        Host.LeaveWorld();
        StartClient();
        FromServer(new Snapshot { World = GameHost.WorldUID.ToString(), Run = new('r', 32) });
        // The client's queue takes 4096 reports; the next one is refused and logged.
        Assert.All(Enumerable.Range(0, 4096), _ => Assert.True(StatsRuntime.Instance.Submit(new Report { Kind = "kill", Run = new('r', 32) })));
        Assert.False(StatsRuntime.Instance.Submit(new Report { Kind = "kill", Run = new('r', 32) }));
        Assert.Contains("Pending report capacity reached", Log.ToString());
    }
}
