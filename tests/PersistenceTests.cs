/*
 * Exercises the persistence layer in four tests. The first restarts a hosted server after cutting
 * the journal mid-record and corrupting the best-scores file, then enters another world. The
 * others check that the journal replays to the same state, that edited or reordered records are
 * refused, that a corrupt checkpoint falls back to its previous copy, and that deaths in the older
 * array form still load.
 */
using System;
using System.IO;
using System.Linq;
using AlroTec.Domain;
using AlroTec.Persistence;
using UnityEngine;
using Xunit;

namespace AlroTec.Tests;

public class PersistenceTests : HostTest
{
    [Fact]
    public void Counters_survive_a_restart_a_cut_journal_and_corrupt_bests_and_the_best_shows_in_another_world()
    {
        // Scores one kill and a 7-coin pickup. The frame waits let the drop settle and the panel
        // refresh before its rows are read.
        Plugin plugin = StartServer();
        Hit(WaveCreature());
        ItemDrop coins = Drop(Coins(7), 50f);
        Host.Frames(0.2f);
        Player.m_localPlayer.Pickup(coins.gameObject);
        Host.Frames(0.3f);
        var rows = GameHost.PanelRows()[1..];
        Assert.Equal(["Kills: 1", "Gold Earned: 7", "Score: 10", "Best score: 10"], rows);
        Host.Unload(plugin);
        Host.LeaveWorld();
        string journal = Path.Combine(WorldFolder, "journal.jsonl"), bests = Path.Combine(GameHost.DataDirectory, "best_scores.json");
        // Leaves a truncated record with no closing brace or newline, as a write cut short would.
        File.AppendAllText(journal, "{\"revision\":99,\"del");
        // The empty player object is corrupt content, and deleting the backup leaves nothing to
        // fall back to, so the best must come from saved counters.
        File.WriteAllText(bests, "{\"schemaVersion\":1,\"players\":[{}]}");
        File.Delete(bests + ".bak");

        Host.StartWorld();
        plugin = Host.Load<Plugin>();
        Host.Frames(0.3f);
        Assert.Equal(rows, GameHost.PanelRows()[1..]);
        // Requires the journal to end in a complete record after the reload.
        Assert.EndsWith("}\n", File.ReadAllText(journal));
        Assert.Contains("Steam_76561190000000001:1001", File.ReadAllText(bests));

        Host.Unload(plugin);
        Host.LeaveWorld();
        // In a different world the counters start at zero, yet the best score of 10 still shows.
        Host.StartWorld(world: 42424242);
        Host.Load<Plugin>();
        Host.Frames(0.3f);
        Assert.Equal(["Kills: 0", "Gold Earned: 0", "Score: 0", "Best score: 10"], GameHost.PanelRows()[1..]);
    }

    private static WorldState Played(StateRepository repository)
    {
        WorldState state = repository.Load("w", ArenaDifficulty.Normal);
        state.Join("p", "Ragnar");
        state.Revision = 1;
        repository.Append(state);
        state.Get(state.CurrentRun, "p").Kills = 3;
        state.Revision = 2;
        repository.Append(state);
        return state;
    }

    [Fact]
    public void Journal_deltas_replay_to_the_same_state_and_tampered_or_unordered_journals_are_refused()
    {
        WorldState state = Played(new StateRepository(Folder, "w"));
        string journal = Path.Combine(Folder, "w", "journal.jsonl");
        string[] lines = File.ReadAllLines(journal);
        Assert.Equal([false, true], lines.Select(l => Json.Read<JournalRecord>(l).Delta));
        Assert.Equal(Json.Write(state), Json.Write(new StateRepository(Folder, "w").Load("w", ArenaDifficulty.Normal)));

        // The payload sits inside each record as an escaped string, so the quotes are matched with
        // backslashes. Changing 3 to 4 breaks the stored checksum.
        File.WriteAllLines(journal, [lines[0], lines[1].Replace("\\\"value\\\":3", "\\\"value\\\":4")]);
        Assert.Equal("Journal checksum mismatch", Assert.Throws<InvalidDataException>(() => new StateRepository(Folder, "w").Load("w", ArenaDifficulty.Normal)).Message);
        Assert.Equal("v", new StateRepository(Folder, "v").Load("v", ArenaDifficulty.Normal).World);
        // A repeated first record leaves the revisions not increasing.
        File.WriteAllLines(journal, [lines[0], lines[0]]);
        Assert.Equal("Unordered journal", Assert.Throws<InvalidDataException>(() => new StateRepository(Folder, "w").Load("w", ArenaDifficulty.Normal)).Message);
    }

    [Fact]
    public void A_corrupt_checkpoint_falls_back_to_its_backup_and_a_newer_best_score_schema_is_refused()
    {
        var repository = new StateRepository(Folder, "w");
        WorldState state = Played(repository);
        // Two checkpoints are written, at revisions 2 and 3. The journal is then deleted and
        // state.json broken, so loading can only use the earlier copy, which gives revision 2.
        repository.Checkpoint(state);
        state.Revision = 3;
        repository.Checkpoint(state);
        File.Delete(Path.Combine(Folder, "w", "journal.jsonl"));
        File.WriteAllText(Path.Combine(Folder, "w", "state.json"), "{");
        Assert.Equal(2, new StateRepository(Folder, "w").Load("w", ArenaDifficulty.Normal).Revision);

        // A schema version above 1 is refused rather than read.
        File.WriteAllText(Path.Combine(Folder, "best_scores.json"), "{\"schemaVersion\":2,\"players\":[]}");
        Assert.Throws<NotSupportedException>(() => new StateRepository(Folder, "w").Load("w", ArenaDifficulty.Normal));
    }

    [Fact]
    public void Deaths_read_the_older_array_form_refuse_a_null_name_and_are_written_as_an_object()
    {
        // Array entries become keys with empty-string values.
        var state = Json.Read<WorldState>("{\"deaths\":[\"v1\",\"v2\"]}");
        Assert.Equal(["v1", "v2"], state.Deaths.Keys);
        Assert.Contains("\"deaths\":{\"v1\":\"\",\"v2\":\"\"}", Json.Write(state));
        Assert.Throws<InvalidDataException>(() => Json.Read<WorldState>("{\"deaths\":[null]}"));
    }
}
