/*
 * Keeps statistics over the game's routed RPC. Clients, and a server with a local player, queue
 * observation reports on disk and resend them with backoff until a snapshot acknowledges them. The
 * server checks each report, reduces it into a persisted world state and answers with per-player
 * snapshots. Tick drives the cycle: it detects a new network session, loads storage on the server,
 * then polls, publishes, checkpoints and flushes. Commit only marks state dirty and Flush writes
 * it, while any storage failure sets _failed, which stops accounting until the session ends.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using AlroTec.Domain;
using AlroTec.Persistence;
using AlroTec.Tracking;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace AlroTec.Networking
{
    /// <summary>
    /// The constructor publishes itself as Instance and Dispose clears it, so only the last
    /// constructed runtime is reachable statically.
    /// </summary>
    public sealed class StatsRuntime : IDisposable
    {
        private const string ReportRpc = "MelvotraHUD.Report.v1";
        private const string SnapshotRpc = "MelvotraHUD.Snapshot.v1";
        public static StatsRuntime Instance { get; private set; }
        public Snapshot Current { get; private set; }
        public WorldState State => _state;
        public bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();
        /// <summary>
        /// Empty after a storage failure. The server reads the run from its own state, a client
        /// from the last accepted snapshot.
        /// </summary>
        public string RunId => _failed ? "" : (IsServer ? _state?.CurrentRun : Current?.Run) ?? "";
        public string WorldId => (IsServer ? _state?.World : Current?.World) ?? "";
        private readonly ManualLogSource _log;
        private readonly ConfigEntry<ArenaDifficulty> _difficulty;
        private readonly string _root;
        private ZRoutedRpc _rpc;
        private ZNet _net;
        private StateRepository _repository;
        private WorldState _state;
        /// <summary>
        /// Maps a network sender id to its "account:character" participant id as set by Bind.
        /// Rejection replies need an entry here.
        /// </summary>
        private readonly Dictionary<long, string> _bindings = new Dictionary<long, string>();
        /// <summary>
        /// Per-sender time of the last hello reply, which limits hello replies to one per second.
        /// </summary>
        private readonly Dictionary<long, float> _lastRequest = new Dictionary<long, float>();
        private readonly List<Report> _pending = new List<Report>();
        /// <summary>
        /// Retry bookkeeping keyed by report Id; entries are dropped when a snapshot acknowledges
        /// the report.
        /// </summary>
        private readonly Dictionary<string, int> _attempts = new Dictionary<string, int>();
        private readonly Dictionary<string, float> _retryAt = new Dictionary<string, float>();
        private bool _failed, _journalDirty, _pendingDirty, _publishDirty;
        private float _nextPoll, _nextCheckpoint, _receivedAt;
        private string _pendingPath;
        /// <summary>
        /// Zero means no pending file is loaded. A headless server sets -1, which no player id
        /// matches. _checkpointed starts at -1 so the first checkpoint always runs.
        /// </summary>
        private long _pendingCharacter, _checkpointed = -1;

        public StatsRuntime(ConfigFile config, ManualLogSource log)
        {
            Instance = this;
            _log = log;
            _difficulty = config.Bind("Server", "Difficulty", ArenaDifficulty.Normal, "Server-owned scoring difficulty. Changes apply at the next accepted arena reset.");
            _root = config.Bind("Server", "DataDirectory", Path.Combine(Paths.ConfigPath, "AlroTec", "data"), "Server statistics and shared best scores directory.").Value;
            // SyncWrites is static, so this setting applies to every repository in the process.
            StateRepository.SyncWrites = config.Bind("Server", "SyncWrites", false, "Force every statistics write to disk (fsync). Protects against power loss, but each kill or sale then stalls on slow drives.").Value;
        }

        public void Warn(string message) => _log.LogWarning(message);

        /// <summary>
        /// Flushes and checkpoints before state is dropped, otherwise dirty journal entries and
        /// pending reports would be lost. _failed is reset so a new session can try storage again.
        /// </summary>
        private void EndSession()
        {
            Flush();
            if (_state != null && !_failed) TryCheckpoint();
            _state = null;
            _repository = null;
            _bindings.Clear();
            _lastRequest.Clear();
            Current = null;
            _pending.Clear();
            _attempts.Clear();
            _retryAt.Clear();
            _pendingPath = null;
            _pendingCharacter = 0;
            _failed = false;
            _journalDirty = _pendingDirty = _publishDirty = false;
            _checkpointed = -1;
            InventoryTracking.Clear();
            Compatibility.ArenaAdapter.Clear();
        }

        public void Tick()
        {
            // A changed ZNet or ZRoutedRpc instance means a new connection or world. The old
            // session is closed first, then handlers are registered on the new RPC object.
            if (_net != ZNet.instance || _rpc != ZRoutedRpc.instance)
            {
                EndSession();
                _net = ZNet.instance;
                _rpc = ZRoutedRpc.instance;
                if (_net == null || _rpc == null) return;
                _rpc.Register<string>(ReportRpc, OnReport);
                _rpc.Register<string>(SnapshotRpc, OnSnapshot);
                if (IsServer)
                {
                    try
                    {
                        string world = _net.GetWorldUID().ToString(CultureInfo.InvariantCulture);
                        _repository = new StateRepository(_root, world);
                        _state = _repository.Load(world, _difficulty.Value);
                        // Only a headless server keeps pending reports in one world-level file.
                        // With a local player, LoadPending switches to that character's file.
                        if (GUIManagerHeadless())
                        {
                            _pendingPath = Path.Combine(_root, world, "server_pending.json");
                            _pendingCharacter = -1;
                            // A corrupt file throws into the catch below and stops accounting for
                            // the session.
                            if (File.Exists(_pendingPath)) _pending.AddRange(Json.Read<List<Report>>(File.ReadAllText(_pendingPath)));
                        }
                    }
                    catch (Exception e)
                    {
                        _failed = true;
                        _log.LogError("Statistics storage could not be loaded; accounting stopped: " + e);
                    }
                }
            }
            if (_net == null || _rpc == null || _failed) return;
            // Polls every 2 seconds of unscaled time.
            if (Time.unscaledTime >= _nextPoll)
            {
                _nextPoll = Time.unscaledTime + 2f;
                if (Player.m_localPlayer != null)
                {
                    LoadPending();
                    // A hello asks the server for a fresh snapshot. Submit sends it without
                    // queueing it.
                    Submit(new Report { Kind = "hello", World = WorldId });
                    InventoryTracking.Audit(Player.m_localPlayer.GetInventory());
                }
                // At most 32 reports are sent per poll. Reports from another world stay queued but
                // are skipped.
                int sent = 0;
                foreach (Report report in _pending.ToArray())
                {
                    if (sent == 32) break;
                    if (report.World != WorldId) continue;
                    if (_retryAt.TryGetValue(report.Id, out float wait) && Time.unscaledTime < wait) continue;
                    int attempt = _attempts.TryGetValue(report.Id, out int prior) ? prior : 0;
                    _attempts[report.Id] = attempt + 1;
                    // The delay is 2 * 2^min(attempt, 5), capped at 60 s: attempts 0 to 4 wait 2,
                    // 4, 8, 16 and 32 s, and every later attempt waits 60 s.
                    _retryAt[report.Id] = Time.unscaledTime + Math.Min(60f, 2f * (1 << Math.Min(attempt, 5)));
                    Send(report);
                    sent++;
                }
                // The server republishes each poll, so every ready player gets a snapshot with
                // current counts.
                if (IsServer) _publishDirty = true;
            }
            if (_publishDirty)
            {
                _publishDirty = false;
                Publish();
            }
            // Checkpoints at most every 15 seconds.
            if (_state != null && Time.unscaledTime >= _nextCheckpoint)
            {
                _nextCheckpoint = Time.unscaledTime + 15f;
                TryCheckpoint();
            }
            // Flushes last, so everything committed during this tick is written once.
            Flush();
        }

        // Reductions mark state dirty; the journal is appended once per tick,
        // so many reductions in one frame cost a single write.
        private void Flush()
        {
            if (_failed) return;
            if (_journalDirty && _state != null && _repository != null)
            {
                _journalDirty = false;
                try { _repository.Append(_state); }
                catch (Exception e)
                {
                    _failed = true;
                    _log.LogError("Durable statistics commit failed; accounting stopped: " + e);
                    return;
                }
            }
            // Runs only after a successful journal append. A journal failure returns above,
            // leaving the pending file unwritten.
            if (_pendingDirty && _pendingPath != null)
            {
                _pendingDirty = false;
                try { StateRepository.AtomicWrite(_pendingPath, Json.Write(_pending)); }
                catch (Exception e)
                {
                    _failed = true;
                    _log.LogError("Pending observations could not be saved; accounting stopped: " + e);
                }
            }
        }
        /// <summary>
        /// Switches the queue when the local character changes, with the previous character's queue
        /// flushed to its own file first because _pendingPath is replaced. A missing file gives an
        /// empty queue, and an unreadable one stops accounting.
        /// </summary>
        private void LoadPending()
        {
            long character = Player.m_localPlayer.GetPlayerID();
            if (character == _pendingCharacter) return;
            Flush();
            _pending.Clear();
            _attempts.Clear();
            _retryAt.Clear();
            _pendingCharacter = character;
            _pendingPath = Path.Combine(Paths.ConfigPath, "AlroTec", "pending", character.ToString(CultureInfo.InvariantCulture) + ".json");
            if (File.Exists(_pendingPath))
            {
                try { _pending.AddRange(Json.Read<List<Report>>(File.ReadAllText(_pendingPath))); }
                catch (Exception e) { _failed = true; _log.LogError("Cannot recover pending observations: " + e); }
            }
        }
        // Pending observations are written at the next flush, so back-to-back
        // saves cost one write.
        private void SavePending()
        {
            if (_pendingPath != null) _pendingDirty = true;
        }
        private static bool GUIManagerHeadless() => Jotunn.Managers.GUIManager.IsHeadless();

        /// <summary>
        /// Returns false when a non-hello report was not queued. Once a report is queued, a failed
        /// send still returns true, because the poll loop resends it.
        /// </summary>
        public bool Submit(Report report)
        {
            if (_failed || _rpc == null) return false;
            if (report.Kind != "hello")
            {
                // A non-hello report needs a run and a known world id, so reports made before the
                // first snapshot are refused rather than queued.
                if (string.IsNullOrEmpty(report.Run) || string.IsNullOrEmpty(WorldId))
                {
                    Warn("Unresolved observation before server run binding: " + report.Kind);
                    return false;
                }
                // Report.Id must not be null. An existing Id is kept, so a resubmitted report is
                // matched by the same acknowledgement.
                report.Id = report.Id.Length == 0 ? Guid.NewGuid().ToString("N") : report.Id;
                report.World = WorldId;
                if (Player.m_localPlayer != null) LoadPending();
                if (_failed) return false;
                // The queue is capped at 4096 reports. Over the cap the report is refused and not
                // stored.
                if (_pending.Count >= 4096)
                {
                    Warn("Pending report capacity reached; observation deferred");
                    return false;
                }
                _pending.Add(report);
                SavePending();
            }
            try { Send(report); }
            catch (Exception e) { Warn("Observation remains queued: " + e.Message); }
            return true;
        }
        private void Send(Report report)
        {
            // The server delivers to itself directly under its own UID, which Bind treats as the
            // local player. A client with no server peer sends nothing, and the report waits in
            // the queue.
            if (IsServer) OnReport(ZNet.GetUID(), Json.Write(report));
            else if (_net?.GetServerPeer() != null)
                _rpc.InvokeRoutedRPC(_net.GetServerPeer().m_uid, ReportRpc, Json.Write(report));
        }

        /// <summary>
        /// Builds the participant id "account:character", for example account A with character 42
        /// gives "A:42". Returns null while the peer is not ready or has no character, and throws
        /// when a remote account cannot be read. Needs _state to be loaded.
        /// </summary>
        private string Bind(long sender)
        {
            string nickname;
            long character;
            string account;
            if (sender == ZNet.GetUID())
            {
                if (Player.m_localPlayer == null) return null;
                character = Player.m_localPlayer.GetPlayerID();
                nickname = Player.m_localPlayer.GetPlayerName();
                account = UserInfo.GetLocalUser().UserId.ToString();
            }
            else
            {
                ZNetPeer peer = _net.GetPeer(sender);
                if (peer == null || !peer.IsReady() || peer.m_playerID == 0) return null;
                character = peer.m_playerID;
                nickname = peer.m_playerName;
                account = peer.m_socket.GetHostName();
                // A Steam socket's host name is wrapped as a Steam platform id. Other sockets must
                // already parse as a platform id.
                if (peer.m_socket.GetType().Name == "ZSteamSocket") account = new Splatform.PlatformUserID("Steam", account).ToString();
                else if (Splatform.PlatformUserID.TryParse(account, out Splatform.PlatformUserID platform)) account = platform.ToString();
                else throw new InvalidOperationException("Authenticated platform account unavailable");
            }
            if (account.Length == 0 || character == 0) return null;
            string id = account + ":" + character.ToString(CultureInfo.InvariantCulture);
            _bindings[sender] = id;
            // Commits only for a new participant or a changed nickname, so repeated binds do not
            // raise the revision.
            if (!_state.Participants.TryGetValue(id, out Participant participant) || participant.Nickname != nickname)
                Commit(s => s.Join(id, nickname));
            return id;
        }
        private void OnReport(long sender, string payload)
        {
            // Payloads over 65536 characters, and any report arriving when this is not a loaded,
            // working server, are dropped without a reply.
            if (!IsServer || _state == null || _failed || payload.Length > 65536) return;
            Report report = null;
            try
            {
                report = Json.Read<Report>(payload);
                if (report.Protocol != 1) throw new InvalidOperationException("Unsupported statistics protocol");
                string player = Bind(sender);
                // A kill reported by the server itself can have no local player to bind, so the
                // participant is resolved from the killer's character id.
                if (player == null && sender == ZNet.GetUID() && report.Kind == "kill") player = FindParticipant(report.Killer);
                if (player == null) return;
                if (report.Kind == "hello")
                {
                    if (!_lastRequest.TryGetValue(sender, out float last) || Time.unscaledTime - last >= 1f)
                    {
                        _lastRequest[sender] = Time.unscaledTime;
                        Reply(sender, player, "", "");
                    }
                    return;
                }
                // An Id of 32 characters matches the Guid "N" form that Submit assigns. The run
                // must already exist in state.
                if (report.World != _state.World
                    || report.Id.Length != 32
                    || !_state.Runs.ContainsKey(report.Run))
                    throw new InvalidOperationException("Wrong world/run or invalid event");
                switch (report.Kind)
                {
                    case "gold":
                        if (report.Ranges.Count > 256) throw new InvalidOperationException("Too many currency ranges");
                        Commit(s => s.Acquire(player, report.Run, report.Ranges));
                        break;
                    case "kill":
                        // A victim already in Deaths is skipped but still acknowledged below, so a
                        // resent kill report does not count twice.
                        if (!_state.Deaths.ContainsKey(report.Victim))
                        {
                            if (!TryId(report.Victim, out ZDOID id)) throw new InvalidOperationException("Invalid victim");
                            ZDO victim = ZDOMan.instance.GetZDO(id);
                            // The live ZDO is preferred. If it is gone, the record kept by
                            // PreserveVictim serves as evidence.
                            MobRecord evidence = victim != null ? Observe(victim)
                                : _state.Mobs.TryGetValue(report.Victim, out MobRecord known) ? known : null;
                            // Only the peer that owns the victim's ZDO may report its kill.
                            if (evidence == null || evidence.Owner != sender)
                                throw new InvalidOperationException("Victim not owned by reporting peer");
                            string waveId = evidence.Wave;
                            if (waveId != report.Wave
                                || !_state.Waves.TryGetValue(waveId, out Wave wave)
                                || wave.Run != report.Run)
                                throw new InvalidOperationException("Missing server wave association");
                            if (evidence.Boss != report.Boss) throw new InvalidOperationException("Unclassified custom boss override");
                            if (evidence.Tamed) throw new InvalidOperationException("Ineligible victim");
                            string killer = FindParticipant(report.Killer);
                            if (killer == null) throw new InvalidOperationException("Unresolved killer identity");
                            int level = evidence.Level;
                            Commit(s => s.Kill(report.Victim, waveId, killer, level, evidence.Boss));
                        }
                        break;
                    default: throw new InvalidOperationException("Unknown observation kind");
                }
                // The acknowledgement carries the report Id, so the sender drops it from its
                // queue. The next tick publishes the change to everyone.
                Reply(sender, player, report.Id, "");
                _publishDirty = true;
            }
            catch (Exception e)
            {
                // A rejection reply carries an error and an empty ack, so the report stays queued
                // and is retried with backoff. The reply goes only to a sender already bound.
                Warn("Rejected statistics observation: " + e.Message);
                if (report != null && _bindings.TryGetValue(sender, out string requester))
                    Reply(sender, requester, "", e.Message);
            }
        }
        /// <summary>
        /// Looks up connected peers first, then the local player, then stored participants by the
        /// ":character" suffix. If two stored accounts share that character id, SingleOrDefault
        /// throws and OnReport rejects the report.
        /// </summary>
        private string FindParticipant(long character)
        {
            foreach (ZNetPeer peer in _net.GetPeers())
                if (peer.m_playerID == character) return Bind(peer.m_uid);
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == character) return Bind(ZNet.GetUID());
            return _state.Participants.Keys.SingleOrDefault(id => id.EndsWith(":" + character.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal));
        }
        /// <summary>
        /// Parses "user:counter", so "12:34" gives ZDOID(12, 34). Any other shape returns false
        /// with ZDOID.None.
        /// </summary>
        public static bool TryId(string text, out ZDOID id)
        {
            id = ZDOID.None;
            string[] parts = text.Split(':');
            if (parts.Length != 2 || !long.TryParse(parts[0], out long user) || !uint.TryParse(parts[1], out uint counter)) return false;
            id = new ZDOID(user, counter);
            return true;
        }

        /// <summary>
        /// Applies the reduction in memory, raises the revision with overflow checking and marks
        /// the journal dirty for the next Flush. Without a repository, as on a client, or after a
        /// failure, nothing happens.
        /// </summary>
        public void Commit(Action<WorldState> reduce)
        {
            if (_state == null || _repository == null || _failed) return;
            reduce(_state);
            _state.Revision = checked(_state.Revision + 1);
            _journalDirty = true;
        }

        /// <summary>
        /// Sequence is revision + 1, the revision that the Commit below produces.
        /// </summary>
        public Wave AcceptWave(ZDO arena, int tier, int stage)
        {
            if (_state == null) return null;
            var wave = new Wave
            {
                Id = Guid.NewGuid().ToString("N"),
                Run = _state.CurrentRun,
                Arena = arena.m_uid.ToString(),
                Sequence = _state.Revision + 1,
                Tier = tier,
                Stage = stage,
                GlobalNumber = ScorePolicy.GlobalWave(tier, stage),
                X = arena.GetPosition().x,
                Z = arena.GetPosition().z
            };
            Commit(s => s.Waves.Add(wave.Id, wave));
            return wave;
        }

        /// <summary>
        /// Publishes at once rather than waiting for the next poll.
        /// </summary>
        public void Reset(string activation)
        {
            Commit(s => s.Reset(activation, _difficulty.Value));
            Publish();
        }

        /// <summary>
        /// The first wave written to a ZDO wins. Clients tag only ZDOs they own.
        /// </summary>
        public void Associate(ZDO zdo, Wave wave)
        {
            if (zdo.GetString(ZdoKeys.Wave, "").Length != 0) return;
            if (!IsServer && !zdo.IsOwner()) return;
            zdo.Set(ZdoKeys.Wave, wave.Id);
            zdo.Set(ZdoKeys.Run, wave.Run);
        }

        public void EventStarted(RandomEvent ev, UnityEngine.Vector3 position, Wave context)
        {
            if (!IsServer || _state == null) return;
            Commit(s =>
            {
                // Drops every event within 1 unit of the position, for example one at (10, 10)
                // when the position is (10.5, 10.5) gives 0.5 < 1. A null event clears the list.
                s.Events.RemoveAll(e => ev == null || new UnityEngine.Vector2(e.X - position.x, e.Z - position.z).sqrMagnitude < 1f);
                if (ev != null && context != null) s.Events.Add(new ArenaEvent { Name = ev.m_name, Wave = context.Id, X = position.x, Z = position.z });
            });
            Publish();
        }
        /// <summary>
        /// The latest event with the same name within 1 unit decides the wave. The server resolves
        /// it from state, a client from the snapshot's EventWaves.
        /// </summary>
        public Wave EventWave(RandomEvent ev)
        {
            List<ArenaEvent> events = IsServer ? _state?.Events : Current?.Events;
            ArenaEvent entry = events?.LastOrDefault(e => e.Name == ev.m_name && new UnityEngine.Vector2(e.X - ev.m_pos.x, e.Z - ev.m_pos.z).sqrMagnitude < 1f);
            if (entry == null) return null;
            return IsServer
                ? (_state.Waves.TryGetValue(entry.Wave, out Wave wave) ? wave : null)
                : Current?.EventWaves.Find(w => w.Id == entry.Wave);
        }

        /// <summary>
        /// Returns null unless the ZDO carries a wave known to state and its prefab is a non-player
        /// Character.
        /// </summary>
        public MobRecord Observe(ZDO zdo)
        {
            if (_state == null || ZNetScene.instance == null) return null;
            string wave = zdo.GetString(ZdoKeys.Wave, "");
            if (wave.Length == 0 || !_state.Waves.ContainsKey(wave)) return null;
            int prefab = zdo.GetPrefab();
            GameObject obj = ZNetScene.instance.GetPrefab(prefab);
            var character = obj == null ? null : obj.GetComponent<Character>();
            if (character == null || character.IsPlayer()) return null;
            return new MobRecord
            {
                Wave = wave,
                Owner = zdo.GetOwner(),
                Level = zdo.GetInt(ZDOVars.s_level, 1),
                Boss = character.IsBoss(),
                Tamed = zdo.GetBool(ZDOVars.s_tamed, false),
                LastAttacker = zdo.GetLong(ZdoKeys.Attacker, 0),
                HitTicks = zdo.GetLong(ZdoKeys.HitTime, 0)
            };
        }
        /// <summary>
        /// Stores kill evidence while the ZDO still exists, so a later kill report can be checked
        /// after it is destroyed. Already recorded deaths are skipped, and so are mobs the server
        /// owns when it has no local player.
        /// </summary>
        public void PreserveVictim(ZDO zdo)
        {
            if (!IsServer || _state == null) return;
            MobRecord evidence = Observe(zdo);
            if (evidence == null) return;
            string id = zdo.m_uid.ToString();
            if (_state.Deaths.ContainsKey(id) || evidence.Owner == ZNet.GetUID() && Player.m_localPlayer == null) return;
            Commit(s => s.Mobs[id] = evidence);
        }

        /// <summary>
        /// Counts ready peers with a character, plus the local player if there is one.
        /// </summary>
        private int Connected => _net.GetPeers().Count(p => p.IsReady() && p.m_playerID != 0) + (Player.m_localPlayer != null ? 1 : 0);
        /// <summary>
        /// Builds one player's snapshot from current state. A local recipient receives it through
        /// OnSnapshot directly instead of by RPC.
        /// </summary>
        private void Reply(long sender, string player, string ack, string error)
        {
            WorldState s = _state;
            string payload = Json.Write(new Snapshot
            {
                Revision = s.Revision,
                World = s.World,
                Run = s.CurrentRun,
                StartedUtcTicks = s.Active.StartedUtcTicks,
                ServerUtcTicks = DateTime.UtcNow.Ticks,
                Events = s.Events,
                EventWaves = s.Events.Select(e => s.Waves[e.Wave]).Distinct().ToList(),
                Ack = ack,
                Error = error,
                Personal = s.Get(s.CurrentRun, player),
                Team = s.Team(),
                BestUnits = s.Bests.TryGetValue(player, out BestRecord best) ? best.ScoreUnits : 0,
                ConnectedPlayers = Connected
            });
            if (sender == ZNet.GetUID()) OnSnapshot(sender, payload);
            else _rpc.InvokeRoutedRPC(sender, SnapshotRpc, payload);
        }
        public void Publish()
        {
            if (_state == null || _failed) return;
            foreach (ZNetPeer peer in _net.GetPeers().Where(p => p.IsReady() && p.m_playerID != 0).ToArray())
            {
                // A peer without a readable platform account is skipped, so the others are still
                // published and the tick goes on to checkpoint and flush.
                string id;
                try { id = Bind(peer.m_uid); }
                catch (InvalidOperationException) { continue; }
                if (id != null) Reply(peer.m_uid, id, "", "");
            }
            // The server's own local player gets its snapshot directly.
            if (Player.m_localPlayer != null)
            {
                string id = Bind(ZNet.GetUID());
                if (id != null) Reply(ZNet.GetUID(), id, "", "");
            }
        }
        /// <summary>
        /// Accepts snapshots only from the server, or from itself on the server. The
        /// acknowledgement is handled before the revision check, so an ack inside a stale snapshot
        /// still clears the queue.
        /// </summary>
        private void OnSnapshot(long sender, string payload)
        {
            long expected = IsServer ? ZNet.GetUID() : _net?.GetServerPeer()?.m_uid ?? 0;
            if (sender != expected || payload.Length > 65536) return;
            try
            {
                Snapshot snapshot = Json.Read<Snapshot>(payload);
                if (snapshot.Protocol != 1) return;
                if (snapshot.Ack.Length > 0 && _pending.RemoveAll(r => r.Id == snapshot.Ack && r.World == snapshot.World) > 0)
                {
                    _attempts.Remove(snapshot.Ack);
                    _retryAt.Remove(snapshot.Ack);
                    SavePending();
                }
                // An older revision for the same world is ignored, so snapshots arriving out of
                // order do not roll back the display.
                if (Current != null && Current.World == snapshot.World && snapshot.Revision < Current.Revision) return;
                Current = snapshot;
                _receivedAt = Time.unscaledTime;
            }
            catch (Exception e) { Warn("Invalid statistics snapshot: " + e.Message); }
        }
        /// <summary>
        /// Server run time at sending plus local time since receipt, with 10,000,000 ticks to a
        /// second. For example, a 600,000,000-tick difference received 5 s ago gives 65 s. The
        /// result never goes below zero.
        /// </summary>
        public TimeSpan Elapsed => Current != null ? TimeSpan.FromSeconds(Math.Max(0, (Current.ServerUtcTicks - Current.StartedUtcTicks) / 10000000.0 + Time.unscaledTime - _receivedAt)) : TimeSpan.Zero;

        /// <summary>
        /// Flushes first, so the checkpoint includes the journal. An unchanged revision is skipped.
        /// A failure is logged without setting _failed, and _checkpointed keeps its old value, so
        /// the next call tries again.
        /// </summary>
        private void TryCheckpoint()
        {
            if (_state == null || _repository == null || _failed) return;
            Flush();
            if (_failed || _state.Revision == _checkpointed) return;
            try { _repository.Checkpoint(_state); _checkpointed = _state.Revision; }
            catch (Exception e) { _log.LogError("Statistics checkpoint failed; journal retained: " + e); }
        }
        public void Dispose()
        {
            EndSession();
            Instance = null;
        }
    }
    /// <summary>
    /// Stable-hashed keys for custom ZDO fields. Every peer must use the same strings for tags to
    /// be readable across the network.
    /// </summary>
    internal static class ZdoKeys
    {
        public static readonly int Wave = StringExtensionMethods.GetStableHashCode("bizarehud.wave");
        public static readonly int Run = StringExtensionMethods.GetStableHashCode("bizarehud.run");
        public static readonly int Attacker = StringExtensionMethods.GetStableHashCode("bizarehud.attacker");
        public static readonly int HitTime = StringExtensionMethods.GetStableHashCode("bizarehud.hitTime");
    }
}
