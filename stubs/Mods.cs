// Small working replacements for the other mods that the arena adapter finds by type name:
// Expand World Prefabs (poke rules, delayed exec and spawns), ServerDevcommands (multi-commands
// run over later frames) and TradersExtended (selling from the store panel).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using Data;
using ExpandWorld.Prefab;
using UnityEngine;

namespace ExpandWorld.Prefab
{
    [BepInPlugin("expand_world_prefabs", "Expand World Prefabs", "1.63")]
    public class EWP : BaseUnityPlugin
    {
        // Spawns queued by an exec run on the next frame, so they run outside the exec.
        private void Update() { DelayedSpawn.Execute(); DelayedExec.Execute(); }
        private void OnDestroy() => Manager.Rules.Clear();
    }

    // A rule watches a prefab; Args start with the command, Spawns are prefabs made at the object,
    // Commands make up a multi-command.
    public class Rule
    {
        public string Prefab = "", Type = "";
        public string[] Args = [], Keys = [], Spawns = [], Commands = [];
    }

    public static class Manager
    {
        public static readonly List<Rule> Rules = new();

        public static void Poke(ZDO zdo)
        {
            string prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab())?.name;
            foreach (Rule rule in Rules.Where(r => r.Type == "Poke" && r.Prefab == prefab).ToArray()) Handle(rule, new ObjectFunctions(zdo), zdo);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Handle(Rule rule, ObjectFunctions objectFunctions, ZDO zdo) => DelayedExec.Add(rule, new Functions(zdo, rule));
    }

    public static class DelayedExec
    {
        private static readonly List<Functions> Queue = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Add(Rule rule, Functions functions) => Queue.Add(functions);

        internal static void Execute()
        {
            Functions[] due = Queue.ToArray();
            Queue.Clear();
            foreach (Functions functions in due) Exec.Run(functions);
        }
    }

    public static class Exec
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Run(Functions functions)
        {
            Vector3 position = functions.Zdo.GetPosition();
            foreach (string spawn in functions.Rule.Spawns) DelayedSpawn.Queue.Add(new ZdoEntry(spawn.GetStableHashCode(), position));
            if (functions.Rule.Commands.Length > 0) ServerDevcommands.MultiCommands.Running.Add(new ServerDevcommands.MultiCommands(functions.Rule.Commands, position));
        }
    }

    public static class DelayedSpawn
    {
        internal static readonly List<ZdoEntry> Queue = new();

        internal static void Execute()
        {
            ZdoEntry[] due = Queue.ToArray();
            Queue.Clear();
            foreach (ZdoEntry entry in due) CreateObject(entry, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ZDO CreateObject(ZdoEntry entry, bool remove)
        {
            ZDO zdo = ZDOMan.instance.CreateNewZDO(entry.Position, entry.Prefab);
            ZNetScene.instance.CreateObject(zdo);
            return zdo;
        }
    }
}

namespace Data
{
    public class Functions
    {
        public ZDO Zdo;
        public Rule Rule;
        public Functions(ZDO zdo, Rule rule) { Zdo = zdo; Rule = rule; }
    }

    public class ObjectFunctions
    {
        public ZDO Zdo;
        public ObjectFunctions(ZDO zdo) { Zdo = zdo; }
    }

    public class ZdoEntry
    {
        public int Prefab;
        public Vector3 Position;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ZdoEntry(int prefab, Vector3 position) { Prefab = prefab; Position = position; }
    }
}

namespace ServerDevcommands
{
    [BepInPlugin("server_devcommands", "Server Devcommands", "1.0.0")]
    public class ServerDevcommandsPlugin : BaseUnityPlugin
    {
        private void Update() { foreach (MultiCommands commands in MultiCommands.Running.ToArray()) commands.Run(Time.deltaTime); }
        private void OnDestroy() => MultiCommands.Running.Clear();
    }

    // Runs one command a frame, from the frame after it was built: "spawn <prefab>" or
    // "event <name>", at the position it was built for.
    public class MultiCommands
    {
        internal static readonly List<MultiCommands> Running = new();
        private readonly Queue<string> _commands;
        private readonly Vector3 _position;
        private readonly int _frame = Time.frameCount;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MultiCommands(string[] commands, Vector3 position) { _commands = new Queue<string>(commands); _position = position; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Run(float delta)
        {
            if (Time.frameCount == _frame) return;
            if (_commands.Count == 0) { Running.Remove(this); return; }
            string[] words = _commands.Dequeue().Split(' ');
            if (words[0] == "spawn") ZNetScene.instance.Spawn(words[1], _position);
            else if (words[0] == "event") RandEventSystem.instance.SetRandomEvent(new RandomEvent { m_name = words[1] }, _position);
        }
    }
}

namespace TradersExtended
{
    public static class StorePanel
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SellSelectedItem(StoreGui store, int amount) => store.Sell(amount);
    }
}
