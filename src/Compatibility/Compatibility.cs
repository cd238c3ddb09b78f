/*
 * Tracks which arena wave a newly created object belongs to by keeping an ambient Wave while
 * Expand World Prefabs, ServerDevcommands and the game's spawners run, and hands that wave to
 * StatsRuntime. Accept recognises arena button pokes and reset pokes, and sets the ambient wave.
 * Weak tables carry that wave from the functions object and from queued entries to the later
 * Exec.Run and DelayedSpawn.CreateObject calls. Their prefixes re-enter the stored wave and their
 * finalizers restore the previous one. MobSpawnPatch links each new creature ZDO to the ambient
 * wave, and the event patches report random events except while a save is loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using AlroTec.Domain;
using AlroTec.Networking;
using AlroTec.Patches;
using HarmonyLib;
using UnityEngine;

namespace AlroTec.Compatibility
{
    public static class ArenaAdapter
    {
        /// <summary>
        /// Indexed by tier minus one. Accept finds the poked stand's Piece.m_name here to get its
        /// tier, then requires the rule's first argument to equal the Hooks entry at the same
        /// index. Both arrays must therefore keep the same length and order, matching
        /// ScorePolicy.StageKeys.
        /// </summary>
        static readonly string[] Buttons={"StartButtonMeadows","StartButtonBlackForest","StartButtonSwamp","StartButtonMount","StartButtonPlains","StartButtonMistlands","StartButtonAshlands","StartButtonDeepNorth"};
        static readonly string[] Hooks={"ButtonHook","ButtonHookBF","ButtonHookSW","ButtonHookMT","ButtonHookPL","ButtonHookMS","ButtonHookASH","ButtonHookDN"};
        /// <summary>
        /// Weakly keyed map from a reflected object (a command group, a functions instance or a
        /// data entry) to the wave that was current when it was created or accepted. The wave can
        /// be re-entered when that object runs later, and the map does not keep the object alive.
        /// </summary>
        static ConditionalWeakTable<object,Wave> _contexts=new ConditionalWeakTable<object,Wave>();
        /// <summary>
        /// Wave given to anything spawned right now. Each prefix that changes it saves the old
        /// value in __state, and the matching finalizer puts it back.
        /// </summary>
        static Wave? _ambient;
        /// <summary>
        /// Nesting counter that is above zero while RandEventSystem.Load runs, so events restored
        /// from a save are not reported as newly started.
        /// </summary>
        internal static int RestoringEvents;
        public static void Clear(){_contexts=new ConditionalWeakTable<object,Wave>();_ambient=null;}

        /// <summary>
        /// Only version 1.63 of Expand World Prefabs is accepted because the patched members are
        /// found by name and signature. A missing type or method makes Required or Patch throw.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            if(!Chainloader.PluginInfos.TryGetValue("expand_world_prefabs",out var info)){StatsRuntime.Instance?.Warn("Expand World Prefabs absent; arena waves/resets cannot be tracked");return;}
            if(info.Metadata.Version.Major!=1||info.Metadata.Version.Minor!=63){StatsRuntime.Instance?.Warn("Unsupported Expand World Prefabs "+info.Metadata.Version+"; arena adapter disabled");return;}
            var devMulti=AccessTools.TypeByName("ServerDevcommands.MultiCommands");
            if(devMulti!=null)
            {
                // Command groups created while a wave is ambient remember it, and Run re-enters it
                // so delayed commands still spawn into that wave.
                foreach(var ctor in devMulti.GetConstructors())harmony.Patch(ctor,postfix:new HarmonyMethod(typeof(ArenaAdapter),nameof(EntryCreated)));
                Patch(harmony,AccessTools.Method(devMulti,"Run",[typeof(float)]),nameof(EnterGroup),nameof(Leave));
            }
            var rule=Required("ExpandWorld.Prefab.Rule");var functions=Required("Data.Functions");var objectFunctions=Required("Data.ObjectFunctions");
            // Handle only saves and restores the ambient wave, so any wave set while it runs does
            // not outlive the call.
            Patch(harmony,AccessTools.Method(Required("ExpandWorld.Prefab.Manager"),"Handle",[rule,objectFunctions,typeof(ZDO)]),nameof(Enter),nameof(Leave));
            // Accept is a prefix with no finalizer, so the wave it sets stays ambient after Add
            // returns until some saved value is restored or another prefix changes it.
            Patch(harmony,AccessTools.Method(Required("ExpandWorld.Prefab.DelayedExec"),"Add",[rule,functions]),nameof(Accept),null);
            Patch(harmony,AccessTools.Method(Required("ExpandWorld.Prefab.Exec"),"Run",[functions]),nameof(EnterExec),nameof(Leave));
            var entry=Required("Data.ZdoEntry");
            foreach(var ctor in entry.GetConstructors())harmony.Patch(ctor,postfix:new HarmonyMethod(typeof(ArenaAdapter),nameof(EntryCreated)));
            // Entries built while a wave is ambient are keyed to that wave. CreateObject re-enters
            // the entry's wave so the Spawned postfix can link the resulting ZDO to it.
            Patch(harmony,AccessTools.Method(Required("ExpandWorld.Prefab.DelayedSpawn"),"CreateObject",[entry,typeof(bool)]),nameof(EnterSpawn),nameof(Leave));
            var spawnMethod=AccessTools.Method(Required("ExpandWorld.Prefab.DelayedSpawn"),"CreateObject",[entry,typeof(bool)]);
            harmony.Patch(spawnMethod,postfix:new HarmonyMethod(typeof(ArenaAdapter),nameof(Spawned)));
            StatsRuntime.Instance?.Warn("Arena adapter installed for Expand World Prefabs "+info.Metadata.Version);
        }
        public static void InstallTraders(Harmony harmony)
        {
            var type=AccessTools.TypeByName("TradersExtended.StorePanel");if(type==null)return;
            var method=AccessTools.Method(type,"SellSelectedItem",[typeof(StoreGui),typeof(int)]);if(method==null){StatsRuntime.Instance?.Warn("Unsupported TradersExtended sale method");return;}
            harmony.Patch(method,prefix:new HarmonyMethod(typeof(SalePatch),nameof(SalePatch.Prefix)),finalizer:new HarmonyMethod(typeof(SalePatch),nameof(SalePatch.Finalizer)));
        }
        static Type Required(string name)=>AccessTools.TypeByName(name)??throw new MissingMemberException(name);
        static void Patch(Harmony harmony,MethodInfo? method,string? prefix,string? finalizer)
        {
            if(method==null)throw new MissingMethodException("Arena compatibility signature missing");
            harmony.Patch(method,prefix:prefix==null?null:new HarmonyMethod(typeof(ArenaAdapter),prefix),
                finalizer:finalizer==null?null:new HarmonyMethod(typeof(ArenaAdapter),finalizer));
        }
        /// <summary>
        /// Reads an instance field by name through reflection and yields null when the field does
        /// not exist.
        /// </summary>
        static object? Field(object obj,string name)=>AccessTools.Field(obj.GetType(),name)?.GetValue(obj);
        static void Enter(out Wave? __state)=>__state=_ambient;
        /// <summary>
        /// Harmony finalizer that runs even when the patched method throws. It restores the saved
        /// wave and returns the exception unchanged so it still propagates.
        /// </summary>
        static Exception? Leave(Exception? __exception,Wave? __state){_ambient=__state;return __exception;}
        /// <summary>
        /// EnterGroup, EnterExec and EnterSpawn save the current wave and switch to the one stored
        /// for the instance or first argument. They leave the ambient wave unchanged when nothing
        /// was stored.
        /// </summary>
        static void EnterGroup(object __instance,out Wave? __state){__state=_ambient;if(_contexts.TryGetValue(__instance,out var group))_ambient=group;}
        static void EnterExec(object[] __args,out Wave? __state){__state=_ambient;if(_contexts.TryGetValue(__args[0],out var exec))_ambient=exec;}
        static void EnterSpawn(object[] __args,out Wave? __state){__state=_ambient;if(_contexts.TryGetValue(__args[0],out var entry))_ambient=entry;}
        /// <summary>
        /// GetValue adds only when the instance has no entry yet, so an existing mapping is kept.
        /// </summary>
        static void EntryCreated(object __instance){if(_ambient!=null)_contexts.GetValue(__instance,_=>_ambient);}
        static void Spawned(ZDO? __result){if(__result!=null&&_ambient!=null)StatsRuntime.Instance?.Associate(__result,_ambient);}
        /// <summary>
        /// Classifies a queued Poke rule, and only on a server with loaded state. A poke of
        /// piece_Lavalantern with argument Reset starts a new run. A poke of an itemstandh stand
        /// whose name is in Buttons and whose argument is the matching hook becomes a wave accepted
        /// by StatsRuntime.
        /// </summary>
        static void Accept(object[] __args)
        {
            var runtime=StatsRuntime.Instance;if(runtime==null||!runtime.IsServer||runtime.State==null)return;
            var rule=__args[0];var functions=__args[1];if(Field(rule,"Type")?.ToString()!="Poke")return;
            string command=(Field(rule,"Args") as string[])?.FirstOrDefault()??"";
            // The poked object is taken to be the first ZDO-typed field on the functions instance,
            // whether public or not.
            var target=functions.GetType().GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic)
                .Where(f=>f.FieldType==typeof(ZDO)).Select(f=>(ZDO)f.GetValue(functions)!).FirstOrDefault();
            if(target==null)return;var prefab=ZNetScene.instance!.GetPrefab(target.GetPrefab());if(prefab==null)return;
            if(prefab.name=="piece_Lavalantern"&&command=="Reset")
            {
                // The target's uid plus a fresh GUID makes each reset poke a distinct activation,
                // so WorldState.Reset never treats it as a repeat.
                runtime.Reset(target.m_uid+":"+Guid.NewGuid().ToString("N"));
                _ambient=null;return;
            }
            if(prefab.name!="itemstandh")return;
            // Example: the name StartButtonSwamp is at index 2, so tier is 3 and the command must
            // be ButtonHookSW. A name not in Buttons gives IndexOf -1 and tier 0, which is
            // ignored.
            int tier=Array.IndexOf(Buttons,target.GetString("Piece.m_name"))+1;if(tier==0||command!=Hooks[tier-1])return;
            // Take(2) lets the next line insist on exactly one key that starts with the tier's
            // stage key and a space. For tier 3, the key swampstage 4 yields stage 4 from the text
            // after the first space. Zero or several matches are warned about and ignored.
            var keys=(Field(rule,"Keys") as IEnumerable<string>)?.Where(k=>k.StartsWith(ScorePolicy.StageKeys[tier-1]+" ",StringComparison.Ordinal)).Take(2).ToList();
            var key=keys?.Count==1?keys[0]:null;
            if(key==null||!int.TryParse(key[(key.IndexOf(' ')+1)..],out int stage)){runtime.Warn("Arena stage rule could not be classified");return;}
            _ambient=runtime.AcceptWave(target,tier,stage);
            // Remove comes before Add because ConditionalWeakTable.Add throws when the key already
            // exists, so a re-accepted functions object takes the newest wave.
            if(_ambient!=null){_contexts.Remove(functions);_contexts.Add(functions,_ambient);}
        }
        /// <summary>
        /// The position is not used: the current ambient wave is returned for every point.
        /// </summary>
        public static Wave? Context(Vector3 position)=>_ambient;
        internal static void EnterSpawner(Component spawner,out Wave? previous)
        {
            previous=_ambient;var view=spawner.GetComponent<ZNetView>();if(view==null||!view.IsValid())return;var zdo=view.GetZDO();
            // A spawner whose ZDO carries a wave id spawns into a Wave holding only Id and Run.
            // Without an id, the ambient wave is left as it was.
            string id=zdo.GetString(ZdoKeys.Wave);if(id.Length>0)_ambient=new Wave{Id=id,Run=zdo.GetString(ZdoKeys.Run)};
        }
        internal static void EnterEvent(Vector3 point,bool eventSpawner,out Wave? previous)
        {
            previous=_ambient;
            // Non-event spawns clear the ambient wave, so they do not inherit an arena wave.
            if(!eventSpawner){_ambient=null;return;}
            // When ExpandWorldData.Api offers a position-based lookup it is called through
            // reflection; otherwise the game's current random event is used.
            var api=AccessTools.Method(AccessTools.TypeByName("ExpandWorldData.Api"),"GetCurrentRandomEvent",[typeof(Vector3)]);
            var ev=api==null?RandEventSystem.instance?.GetCurrentRandomEvent():api.Invoke(null,[point])as RandomEvent;
            _ambient=ev==null?null:StatsRuntime.Instance?.EventWave(ev);
        }
        internal static void Restore(Wave? previous)=>_ambient=previous;
    }

    [HarmonyPatch(typeof(ZDOMan),nameof(ZDOMan.CreateNewZDO),[typeof(Vector3),typeof(int)])]
    static class MobSpawnPatch
    {
        static void Postfix(ZDO? __result,Vector3 position,int prefabHash)
        {
            var runtime=StatsRuntime.Instance;if(runtime==null||ZNetScene.instance==null)return;
            var prefab=ZNetScene.instance.GetPrefab(prefabHash);
            // Players are skipped; otherwise only prefabs with a Character, CreatureSpawner or
            // SpawnArea component are linked to the wave.
            if(prefab==null||prefab.GetComponent<Player>()!=null||prefab.GetComponent<Character>()==null&&prefab.GetComponent<CreatureSpawner>()==null&&prefab.GetComponent<SpawnArea>()==null)return;
            var context=ArenaAdapter.Context(position);if(context!=null)runtime.Associate(__result,context);
        }
    }
    [HarmonyPatch(typeof(RandEventSystem),nameof(RandEventSystem.SetRandomEvent))]
    static class ArenaEventPatch
    {
        /// <summary>
        /// Runs before other prefixes on SetRandomEvent, recording the event with the ambient arena
        /// context at the time of the call.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static void Prefix(RandomEvent ev,Vector3 pos)
        {
            if(ArenaAdapter.RestoringEvents==0)StatsRuntime.Instance?.EventStarted(ev,pos,ArenaAdapter.Context(pos));
        }
    }
    [HarmonyPatch]
    static class ArenaSpawnerPatch
    {
        /// <summary>
        /// Both spawner types read their own ZDO's wave through EnterSpawner, and the finalizer
        /// restores the previous wave even if spawning throws.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods(){yield return AccessTools.Method(typeof(CreatureSpawner),nameof(CreatureSpawner.Spawn));yield return AccessTools.Method(typeof(SpawnArea),"SpawnOne");}
        static void Prefix(Component __instance,out Wave? __state)=>ArenaAdapter.EnterSpawner(__instance,out __state);
        static Exception? Finalizer(Exception? __exception,Wave? __state){ArenaAdapter.Restore(__state);return __exception;}
    }
    [HarmonyPatch(typeof(SpawnSystem),nameof(SpawnSystem.Spawn))]
    static class ArenaEventSpawnPatch
    {
        static void Prefix(Vector3 spawnPoint,bool eventSpawner,out Wave? __state)=>ArenaAdapter.EnterEvent(spawnPoint,eventSpawner,out __state);
        static Exception? Finalizer(Exception? __exception,Wave? __state){ArenaAdapter.Restore(__state);return __exception;}
    }
    [HarmonyPatch(typeof(RandEventSystem),nameof(RandEventSystem.Load))]
    static class ArenaEventLoadPatch
    {
        /// <summary>
        /// The prefix and finalizer pair returns the counter to its prior value even when Load
        /// throws, and nested loads still count.
        /// </summary>
        static void Prefix()=>ArenaAdapter.RestoringEvents++;
        static Exception? Finalizer(Exception? __exception){ArenaAdapter.RestoringEvents--;return __exception;}
    }
}
