/*
 * Stores a world's state and the best scores shared across worlds. Each world directory holds an
 * append-only journal.jsonl. Its first record is a full state, and later records are path-level
 * diffs, each with a hash of its payload. Load replays the journal, or falls back to state.json.
 * It then rebuilds best_scores.json from that file plus every world's journal and copies higher
 * bests into the state. Load sets the baseline that Append diffs against. Without a replayed
 * journal, the next Append writes a full record. Checkpoint rewrites state.json and merges bests
 * through AtomicWrite's temp-file replace, which keeps a .bak copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AlroTec.Domain;

namespace AlroTec.Persistence
{
    public sealed class StateRepository
    {
        /// <summary>
        /// Passed to Flush(bool); true also flushes through to disk instead of only to the
        /// operating system.
        /// </summary>
        public static bool SyncWrites;

        private readonly string _root;
        private readonly string _directory;
        private readonly string _journal;
        /// <summary>
        /// JSON of the last state written to the journal. Null makes the next Append write a full
        /// record instead of a diff.
        /// </summary>
        private JObject _lastPersisted;

        public StateRepository(string root, string world)
        {
            _root = root;
            _directory = Path.Combine(root, world);
            Directory.CreateDirectory(_directory);
            _journal = Path.Combine(_directory, "journal.jsonl");
        }

        /// <summary>
        /// Base64 SHA-256 of the UTF-8 text, used as a per-record checksum.
        /// </summary>
        private static string Hash(string value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(value)));
            }
        }

        /// <summary>
        /// Returns null only when neither the file nor its .bak exists. Parse or validation
        /// failures move on to the .bak. If both fail, it throws. A NotSupportedException for a
        /// newer schema is not caught and propagates.
        /// </summary>
        private static T LoadWithBackup<T>(string path) where T : class
        {
            if (!File.Exists(path) && !File.Exists(path + ".bak")) return null;
            foreach (string candidate in new[] { path, path + ".bak" })
            {
                if (!File.Exists(candidate)) continue;
                try
                {
                    string data = File.ReadAllText(candidate);
                    if (typeof(T) == typeof(BestFile)) ValidateBests(data);
                    return Json.Read<T>(data);
                }
                catch (JsonException) { }
                catch (InvalidDataException) { }
            }
            throw new InvalidDataException("Cannot recover " + path);
        }

        private static void ValidateBests(string json)
        {
            // Rules: schemaVersion exactly 1, a players array, and participant IDs that are
            // non-empty and unique. scoreUnits must be present and non-negative, and score must
            // equal its integer quotient by UnitsPerPoint, so remainders drop. A missing score
            // compares unequal and fails.
            JObject document = JObject.Parse(json);
            if ((int?)document["schemaVersion"] > 1) throw new NotSupportedException("Unsupported newer best-score schema");
            if ((int?)document["schemaVersion"] != 1) throw new InvalidDataException("Invalid best-score schema");
            JArray players = document["players"] as JArray;
            if (players == null) throw new InvalidDataException("Missing best-score records");
            HashSet<string> identities = new HashSet<string>();
            foreach (JToken record in players)
            {
                string identity = (string)record["participantId"];
                long? units = (long?)record["scoreUnits"];
                long? score = (long?)record["score"];
                if (string.IsNullOrEmpty(identity) || !identities.Add(identity) || !units.HasValue || units < 0 || score != (units / ScorePolicy.UnitsPerPoint)) throw new InvalidDataException("Inconsistent best-score record");
            }
        }

        private WorldState Replay(string journal)
        {
            // Used only to merge bests from every world, so another world's damaged journal is
            // skipped rather than stopping this world's load.
            try { return Replay(journal, out _); }
            catch (JsonException) { return null; }
            catch (InvalidDataException) { return null; }
        }

        private WorldState Replay(string journal, out JObject document)
        {
            document = null;
            if (!File.Exists(journal)) return null;
            // A final line without a newline is treated as a torn write and cut from the file.
            // Example: "A\nB" becomes "A\n". With no newline at all, final is -1 and the file is
            // emptied.
            string data = File.ReadAllText(journal);
            int final = data.LastIndexOf('\n');
            if (final < data.Length - 1)
            {
                using (FileStream trim = new FileStream(journal, FileMode.Open, FileAccess.Write, FileShare.Read))
                {
                    // SetLength takes bytes, so the kept prefix is measured in UTF-8 bytes rather
                    // than characters.
                    trim.SetLength(Encoding.UTF8.GetByteCount(data.Substring(0, final + 1)));
                    trim.Flush(SyncWrites);
                    data = data.Substring(0, final + 1);
                }
            }
            JObject replayed = null;
            long last = 0;
            foreach (string line in data.Split('\n'))
            {
                if (line.Length == 0) continue;
                JournalRecord record = Json.Read<JournalRecord>(line);
                if (record.Hash != Hash(record.State)) throw new InvalidDataException("Journal checksum mismatch");
                // After the first full state, revisions must strictly increase.
                if (replayed != null && record.Revision <= last) throw new InvalidDataException("Unordered journal");
                if (record.Delta)
                {
                    if (replayed == null) throw new InvalidDataException("Journal delta without initial state");
                    List<JournalChange> changes = Json.Read<List<JournalChange>>(record.State);
                    foreach (JournalChange change in changes) Apply(replayed, change);
                }
                else replayed = JObject.Parse(record.State);
                // Every record must leave the document at schemaVersion 1 with revision equal to
                // the record's, so each delta must include the revision change.
                if ((int?)replayed["schemaVersion"] != 1 || (long?)replayed["revision"] != record.Revision) throw new InvalidDataException("Unsupported journal schema/revision");
                last = record.Revision;
            }
            document = replayed;
            // The JObject is kept for diffing, and the typed state is produced by a round trip
            // through its text.
            return replayed == null ? null : Json.Read<WorldState>(replayed.ToString(Formatting.None));
        }

        private static void Apply(JObject root, JournalChange change)
        {
            if (change.Path.Length == 0) throw new InvalidDataException("Invalid journal path");
            JObject parent = root;
            // Walks the leading segments through nested objects; a missing or non-object parent
            // throws.
            foreach (string segment in change.Path.Take(change.Path.Length - 1)) parent = parent[segment] as JObject ?? throw new InvalidDataException("Invalid journal parent");
            string name = change.Path[change.Path.Length - 1];
            if (change.Remove)
            {
                parent.Remove(name);
                return;
            }
            // A null change value is stored as a JSON null, not as a removal.
            parent[name] = change.Value?.DeepClone() ?? JValue.CreateNull();
        }

        private static void Diff(JObject before, JObject after, List<string> path, List<JournalChange> changes)
        {
            // Properties missing from after are recorded as removals before any sets.
            foreach (JProperty old in before.Properties())
            {
                if (after.Property(old.Name) == null) changes.Add(new JournalChange { Path = path.Concat(new[] { old.Name }).ToArray(), Remove = true });
            }
            foreach (JProperty next in after.Properties())
            {
                List<string> nextPath = path.Concat(new[] { next.Name }).ToList();
                JProperty previous = before.Property(next.Name);
                if (previous != null && JToken.DeepEquals(previous.Value, next.Value)) continue;
                // Recursion happens only when both sides are objects; arrays and other changed
                // values are replaced whole. Example: {a:{b:1,c:2}} to {a:{b:1,c:3}} yields the
                // single change [a,c]=3.
                if (previous?.Value is JObject beforeObject && next.Value is JObject afterObject)
                {
                    Diff(beforeObject, afterObject, nextPath, changes);
                    continue;
                }
                changes.Add(new JournalChange { Path = nextPath.ToArray(), Value = next.Value.DeepClone() });
            }
        }

        public WorldState Load(string world, ArenaDifficulty difficulty)
        {
            // A corrupt journal throws here, because this overload does not catch. state.json is
            // used only when the journal is missing or has no records.
            WorldState state = Replay(_journal, out JObject replayedDocument) ?? LoadWithBackup<WorldState>(Path.Combine(_directory, "state.json"));
            _lastPersisted = replayedDocument;
            if (state == null)
            {
                state = new WorldState { World = world };
                state.Start(difficulty);
            }
            // Rejects a state from another world or one whose CurrentRun has no entry in Runs.
            if (state.SchemaVersion != 1 || state.World != world || !state.Runs.ContainsKey(state.CurrentRun)) throw new InvalidDataException("Invalid world state");
            RestoreParticipantKeys(state);
            BestFile bests;
            try
            {
                bests = LoadWithBackup<BestFile>(Path.Combine(_root, "best_scores.json")) ?? new BestFile();
            }
            catch (InvalidDataException)
            {
                // When the shared file is unrecoverable, it is rebuilt from journals. The original
                // error is rethrown only if no world contributed.
                bests = new BestFile();
                foreach (string journal in Directory.GetFiles(_root, "journal.jsonl", SearchOption.AllDirectories))
                {
                    WorldState replayed = Replay(journal);
                    if (replayed != null) Merge(bests, replayed);
                }
                if (bests.Checkpoints.Count == 0) throw;
            }
            if (bests.SchemaVersion != 1) throw new InvalidDataException("Unsupported best-score schema");
            // Every world's journal is merged on each load, including worlds whose bests never
            // reached the shared file through Checkpoint.
            foreach (string journal in Directory.GetFiles(_root, "journal.jsonl", SearchOption.AllDirectories))
            {
                WorldState replayed = Replay(journal);
                if (replayed != null) Merge(bests, replayed);
            }
            foreach (BestRecord record in bests.Players)
            {
                // A shared record replaces the world's own only when it is absent or strictly
                // higher.
                if (!state.Bests.TryGetValue(record.ParticipantId, out BestRecord current) || record.ScoreUnits > current.ScoreUnits) state.Bests[record.ParticipantId] = record;
            }
            AtomicWrite(Path.Combine(_root, "best_scores.json"), JsonConvert.SerializeObject(bests, Formatting.Indented, Json.Settings));
            return state;
        }

        private static void Merge(BestFile file, WorldState state)
        {
            RestoreParticipantKeys(state);
            foreach (BestRecord best in state.Bests.Values)
            {
                // Ties and lower scores keep the stored record but refresh its nickname from this
                // world's participant.
                BestRecord existing = file.Players.Find(p => p.ParticipantId == best.ParticipantId);
                if (existing == null) file.Players.Add(best);
                else if (best.ScoreUnits > existing.ScoreUnits)
                {
                    file.Players.Remove(existing);
                    file.Players.Add(best);
                }
                else
                {
                    if (state.Participants.TryGetValue(best.ParticipantId, out Participant participant)) existing.Nickname = participant.Nickname;
                }
            }
            // Records this world's revision as its checkpoint in the shared file.
            file.Checkpoints[state.World] = state.Revision;
        }

        private static void RestoreParticipantKeys(WorldState state)
        {
            // Dictionaries must be keyed by the value's own ID. Mismatched entries are rekeyed,
            // including run counters. An empty ID or a key clash throws. ToArray lets the loop
            // change the dictionary.
            foreach (KeyValuePair<string, Participant> entry in state.Participants.ToArray())
            {
                string id = entry.Value.Id;
                if (entry.Key == id) continue;
                if (id.Length == 0 || state.Participants.ContainsKey(id)) throw new InvalidDataException("Conflicting participant identity in saved state");
                state.Participants.Remove(entry.Key);
                state.Participants.Add(id, entry.Value);
                foreach (Run run in state.Runs.Values)
                {
                    if (!run.Players.TryGetValue(entry.Key, out Counters counters)) continue;
                    if (run.Players.ContainsKey(id)) throw new InvalidDataException("Conflicting participant counters in saved state");
                    run.Players.Remove(entry.Key);
                    run.Players.Add(id, counters);
                }
            }
            foreach (KeyValuePair<string, BestRecord> entry in state.Bests.ToArray())
            {
                string id = entry.Value.ParticipantId;
                if (entry.Key == id) continue;
                if (id.Length == 0 || state.Bests.ContainsKey(id)) throw new InvalidDataException("Conflicting best-score identity in saved state");
                state.Bests.Remove(entry.Key);
                state.Bests.Add(id, entry.Value);
            }
        }

        public void Append(WorldState state)
        {
            JObject document = JObject.Parse(Json.Write(state));
            bool delta = _lastPersisted != null;
            string payload;
            if (delta)
            {
                List<JournalChange> changes = new List<JournalChange>();
                Diff(_lastPersisted, document, new List<string>(), changes);
                payload = Json.Write(changes);
            }
            else payload = document.ToString(Formatting.None);
            // The hash covers the payload string, which is what Replay checks.
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Write(new JournalRecord { Revision = state.Revision, Delta = delta, State = payload, Hash = Hash(payload) }) + "\n");
            using (FileStream stream = new FileStream(_journal, FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(SyncWrites);
                // The baseline advances only after the write and flush succeed, so after a failure
                // the next diff is taken from the previous persisted state.
                _lastPersisted = document;
            }
        }

        public void Checkpoint(WorldState state)
        {
            // The journal is left unchanged; state.json is only the fallback when the journal has
            // no records.
            AtomicWrite(Path.Combine(_directory, "state.json"), Json.Write(state));
            BestFile file = LoadWithBackup<BestFile>(Path.Combine(_root, "best_scores.json")) ?? new BestFile();
            Merge(file, state);
            AtomicWrite(Path.Combine(_root, "best_scores.json"), JsonConvert.SerializeObject(file, Formatting.Indented, Json.Settings));
        }

        /// <summary>
        /// Writes and flushes a .tmp file, then swaps it in with File.Replace and keeps the
        /// previous file as .bak, which LoadWithBackup falls back to.
        /// </summary>
        public static void AtomicWrite(string path, string data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + ".tmp";
            using (FileStream stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(data);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(SyncWrites);
            }
            if (File.Exists(path)) File.Replace(temporary, path, path + ".bak");
            else File.Move(temporary, path);
        }
    }
}
