/*
 * Tests the arena flow on a started server host and on the bare domain types. Poking a start
 * button under a Poke rule opens a wave. Creatures spawned near the button are tagged with that
 * wave and run. Kills of tagged creatures by the local player then show as panel rows. Kill
 * reports sent to the server are checked for ownership, wave and boss flag. ScorePolicy and
 * WorldState are also tested directly, with no host.
 */
using System;
using System.Linq;
using AlroTec.Domain;
using AlroTec.Networking;
using ExpandWorld.Prefab;
using UnityEngine;
using Xunit;

namespace AlroTec.Tests;

public class ArenaTests : HostTest
{
    [Fact]
    public void A_start_button_poke_accepts_a_wave_that_tags_what_is_spawned_in_its_scope()
    {
        StartServer();
        // The rule's key names stage 2, which the wave later reads back as tier 1, stage 2 and
        // global wave 2. Its Spawns and Commands are what tag the creatures counted below.
        Manager.Rules.Add(new Rule { Prefab = "itemstandh", Type = "Poke", Args = ["ButtonHook"], Keys = ["meadowstage 2"], Spawns = ["Boar", "Spawner_Boar"], Commands = ["spawn Boar", "event army"] });
        ZDO button = StartButton(100f);
        Manager.Poke(button);
        // A full second of frames lets the rule's commands and spawner run before the manual spawn
        // and the counting.
        Host.Frames(1f);
        // At x = 100.5 this boar spawns beside the button at x = 100, inside the wave's scope. The
        // boar at x = -100 is far outside it and must stay untagged.
        SpawnSystem.Spawn(ZNetScene.instance.GetPrefab("Boar"), new Vector3(100.5f, 0f, 0f), true);
        ZDO outside = SpawnZdo("Boar", -100f);

        // Single also proves that one poke opened exactly one wave.
        Wave wave = Assert.Single(StatsRuntime.Instance.State.Waves.Values);
        Assert.Equal((1, 2, 2), (wave.Tier, wave.Stage, wave.GlobalNumber));
        // From the exec, the spawner, the multi-command and the event.
        Assert.Equal(4, Creatures().Count(c => Zdo(c).GetString("bizarehud.wave") == wave.Id && Zdo(c).GetString("bizarehud.run") == wave.Run));
        Assert.Equal("", outside.GetString("bizarehud.wave"));

        // With the stage spelled as a word, the key can't be classified, so the second poke only
        // logs instead of opening a wave.
        Manager.Rules[0].Keys = ["meadowstage two"];
        Manager.Poke(button);
        Host.Frames(0.2f);
        Assert.Contains("Arena stage rule could not be classified", Log.ToString());
    }

    [Fact]
    public void A_players_kill_of_a_wave_creature_scores_and_tamed_late_or_untagged_kills_do_not()
    {
        StartServer();
        // Hit uses the helper's default of 50 damage with the local player as attacker. That is
        // enough for the panel to count one kill.
        Hit(WaveCreature());
        Host.Frames(0.3f);
        // Rows 1 to 3 of the panel are kills, gold and score; one kill scores 10 at the default
        // difficulty.
        Assert.Equal(["Kills: 1", "Gold Earned: 0", "Score: 10"], GameHost.PanelRows()[1..4]);

        // None of the three kills that follow may score: a tamed creature, a creature finished
        // more than 30 s after the player's hit by a blow with no attacker, and an untagged boar.
        // The log shows at least one of them as unresolved.
        Character tamed = WaveCreature();
        Zdo(tamed).Set(ZDOVars.s_tamed, true);
        Hit(tamed);
        Character late = WaveCreature();
        Hit(late, 1f);
        Host.Frames(31f);
        late.Damage(new HitData { m_damage = 50f });
        Hit(ZNetScene.instance.Spawn("Boar", Vector3.one).GetComponent<Character>());
        Host.Frames(0.3f);
        Assert.Equal("Kills: 1", Row("Kills"));
        Assert.Contains("Unresolved arena kill", Log.ToString());
    }

    [Fact]
    public void A_lantern_reset_starts_a_run_at_the_configured_difficulty_and_keeps_the_best()
    {
        Plugin plugin = StartServer();
        // The difficulty is raised before the reset, so the first kill is scored at the run's
        // starting difficulty. The run the lantern starts takes Hard.
        plugin.Config.Bind("Server", "Difficulty", ArenaDifficulty.Normal, "").Value = ArenaDifficulty.Hard;
        Hit(WaveCreature());
        Host.Frames(0.3f);
        Manager.Rules.Add(new Rule { Prefab = "piece_Lavalantern", Type = "Poke", Args = ["Reset"] });
        // The reset zeroes the current counters but keeps the earlier score of 10 as the best.
        Manager.Poke(SpawnZdo("piece_Lavalantern"));
        Host.Frames(0.3f);
        Assert.Equal(["Kills: 0", "Gold Earned: 0", "Score: 0", "Best score: 10"], GameHost.PanelRows()[1..]);

        Hit(WaveCreature());
        Host.Frames(0.3f);
        // The same first-wave kill that scored 10 before now scores 12 under Hard.
        Assert.Equal("Score: 12", Row("Score"));
    }

    [Fact]
    public void The_server_rejects_kill_reports_of_victims_not_owned_by_the_reporter_or_of_another_wave_or_boss_flag()
    {
        StartServer();
        // Peer 77 reports as player 2002, but the victim is still owned by the server, so the
        // first report fails the ownership check.
        Host.AddPeer(77, 2002, "Bjorn", new ZSteamSocket("76561190000000002"));
        ZDO victim = Zdo(WaveCreature());
        string wave = victim.GetString("bizarehud.wave");
        Deliver(77, new Report { Kind = "kill", Victim = victim.m_uid.ToString(), Wave = wave, Killer = 2002, Level = 1 });
        Assert.Contains("Victim not owned by reporting peer", Log.ToString());

        // Once the peer owns the victim, each later report fails on a different check: an unknown
        // wave id, then a boss flag. No report records a death.
        victim.SetOwner(77);
        Deliver(77, new Report { Kind = "kill", Victim = victim.m_uid.ToString(), Wave = Guid.NewGuid().ToString("N"), Killer = 2002, Level = 1 });
        Assert.Contains("Missing server wave association", Log.ToString());
        Deliver(77, new Report { Kind = "kill", Victim = victim.m_uid.ToString(), Wave = wave, Killer = 2002, Level = 1, Boss = true });
        Assert.Contains("Unclassified custom boss override", Log.ToString());
        Assert.Empty(StatsRuntime.Instance.State.Deaths);
    }

    [Fact]
    public void Score_policy_values_and_bounds()
    {
        // A second-level kill adds a quarter over the first level (12,500,000 against 10,000,000),
        // and Easy gives three quarters of Normal.
        Assert.Equal(10_000_000, ScorePolicy.KillUnits(1, 1, 1, false, ArenaDifficulty.Normal));
        Assert.Equal(12_500_000, ScorePolicy.KillUnits(1, 1, 2, false, ArenaDifficulty.Normal));
        Assert.Equal(7_500_000, ScorePolicy.KillUnits(1, 1, 1, false, ArenaDifficulty.Easy));
        // Without the boss flag the third argument must lie in 1 to 3, so 0 and 4 throw. With the
        // flag, 9 is accepted and gives 100,000,000.
        Assert.Equal(100_000_000, ScorePolicy.KillUnits(1, 1, 9, true, ArenaDifficulty.Normal));
        Assert.Equal(20_340_000, ScorePolicy.KillUnits(3, 14, 1, false, ArenaDifficulty.UltraHard));
        Assert.Throws<ArgumentOutOfRangeException>(() => ScorePolicy.KillUnits(1, 1, 4, false, ArenaDifficulty.Normal));
        Assert.Throws<ArgumentOutOfRangeException>(() => ScorePolicy.KillUnits(1, 1, 0, false, ArenaDifficulty.Normal));
        // The first argument is the wave; 0 is refused and reported under the parameter name
        // "wave".
        Assert.Equal("wave", Assert.Throws<ArgumentOutOfRangeException>(() => ScorePolicy.KillUnits(0, 1, 1, false, ArenaDifficulty.Normal)).ParamName);
        // GlobalWave(3, 2) gives 14; a stage of 5, or a first argument of 9, is out of range.
        Assert.Equal(14, ScorePolicy.GlobalWave(3, 2));
        Assert.Throws<ArgumentOutOfRangeException>(() => ScorePolicy.GlobalWave(1, 5));
        Assert.Throws<ArgumentOutOfRangeException>(() => ScorePolicy.GlobalWave(9, 1));
    }

    /// <summary>
    /// Builds a world state with no host: one started run at Normal, one joined player p1 and one
    /// tier-1 wave registered under its id.
    /// </summary>
    private static WorldState Arena(out Wave wave)
    {
        var state = new WorldState { World = "w" };
        state.Start(ArenaDifficulty.Normal);
        state.Join("p1", "Ragnar");
        wave = new Wave { Id = "wave1", Run = state.CurrentRun, Tier = 1, GlobalNumber = 1 };
        state.Waves.Add(wave.Id, wave);
        return state;
    }

    [Fact]
    public void World_state_kill_counts_a_victim_once_and_refuses_an_unknown_wave()
    {
        WorldState state = Arena(out Wave wave);
        // The mob record ties v1 to the wave. The first kill consumes it, so the second kill of
        // the same victim returns false and Mobs ends up empty.
        state.Mobs["v1"] = new MobRecord { Wave = wave.Id };
        Assert.True(state.Kill("v1", wave.Id, "p1", 1, false));
        Assert.False(state.Kill("v1", wave.Id, "p1", 1, false));
        // One kill gives 1 kill and 10 score, and the best is updated at once.
        Assert.Equal((1L, 10L), (state.Get(state.CurrentRun, "p1").Kills, state.Get(state.CurrentRun, "p1").Score));
        Assert.Empty(state.Mobs);
        Assert.Equal(10, state.Bests["p1"].Score);
        // An unknown wave throws rather than returning false.
        Assert.Throws<InvalidOperationException>(() => state.Kill("v2", "nowave", "p1", 1, false));
    }

    [Fact]
    public void World_state_reset_once_per_activation_records_bests_and_prunes_older_runs()
    {
        WorldState state = Arena(out Wave wave);
        string first = state.CurrentRun;
        state.Kill("v1", wave.Id, "p1", 1, false);
        // Resets are keyed by activation id, so repeating a1 is refused. The new run starts at
        // Hard with p1 back at zero kills, while the best still points to the first run.
        Assert.True(state.Reset("a1", ArenaDifficulty.Hard));
        Assert.False(state.Reset("a1", ArenaDifficulty.Hard));
        Assert.Equal(ArenaDifficulty.Hard, state.Active.Difficulty);
        Assert.Equal(0, state.Get(state.CurrentRun, "p1").Kills);
        Assert.Equal(first, state.Bests["p1"].Run);
        Assert.True(state.Deaths.ContainsKey("v1"));

        // The death of v1 survives the first reset and is pruned by the second, yet the best score
        // of 10 remains.
        Assert.True(state.Reset("a2", ArenaDifficulty.Normal));
        Assert.False(state.Deaths.ContainsKey("v1"));
        Assert.Equal(10, state.Bests["p1"].Score);
    }
}
