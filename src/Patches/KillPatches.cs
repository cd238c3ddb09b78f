/*
 * Credits arena kills to players through data stored on the victim's ZDO. The damage patch records
 * the attacking player's ID and the network time. The death patch reads those back and submits a
 * "kill" Report when the hit is recent and the ZDO carries run and wave tags. Both patches act
 * only on the peer that owns the victim's net view. Before a ZDO is destroyed, it is also handed
 * to the runtime.
 */
using System;
using HarmonyLib;
using AlroTec.Networking;

namespace AlroTec.Patches
{
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    static class DamagePatch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            // Ignores players, tamed or dead targets, hits of 0.1 total damage or less, non-player
            // attackers and targets that are not enemies of the attacker.
            if (__instance.IsPlayer() || __instance.IsTamed() || __instance.IsDead() || hit.GetTotalDamage() <= 0.1f || !(hit.GetAttacker() is Player player) || !BaseAI.IsEnemy(__instance, player)) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            // Only the ZDO owner writes the stamp; other peers stop here.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            long id = player.GetPlayerID();
            // Ticks are 100 ns units, so TicksPerSecond is 10,000,000.
            long now = ZNet.instance.GetTime().Ticks;
            // Repeat hits by the same player within one second do not rewrite the ZDO.
            if (zdo.GetLong(ZdoKeys.Attacker) == id && now - zdo.GetLong(ZdoKeys.HitTime) < TimeSpan.TicksPerSecond) return;
            // A different player's hit overwrites the stamp at once, so the last qualifying
            // attacker gets the credit.
            zdo.Set(ZdoKeys.Attacker, id);
            zdo.Set(ZdoKeys.HitTime, now);
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    static class DeathPatch
    {
        static void Prefix(Character __instance)
        {
            if (__instance.IsPlayer() || __instance.IsTamed()) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            StatsRuntime runtime = StatsRuntime.Instance;
            if (view == null || !view.IsValid() || !view.IsOwner() || runtime == null) return;
            ZDO zdo = view.GetZDO();
            string wave = zdo.GetString(ZdoKeys.Wave);
            long attacker = zdo.GetLong(ZdoKeys.Attacker);
            long hitTime = zdo.GetLong(ZdoKeys.HitTime);
            // Attacker 0 means no player hit was stamped. Example: a hit at t and a death at t+31
            // s differ by 310,000,000 ticks, which exceeds 300,000,000, so no report is sent.
            if (attacker == 0 || ZNet.instance.GetTime().Ticks - hitTime > 30 * TimeSpan.TicksPerSecond) return; // no arena credit after 30 s
            string run = zdo.GetString(ZdoKeys.Run);
            // The kill qualified for credit, but without run and wave tags it cannot be
            // attributed, so it is logged instead.
            if (wave.Length == 0 || run.Length == 0) { runtime.Warn("Unresolved arena kill: " + __instance.name); return; }
            runtime.Submit(new Report
            {
                Kind = "kill", Run = run, Victim = zdo.m_uid.ToString(), Wave = wave, Killer = attacker,
                Level = __instance.GetLevel(), Boss = __instance.IsBoss()
            });
        }
    }

    [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
    static class PreserveVictimPatch
    {
        static void Prefix(ZDOMan __instance, ZDOID uid)
        {
            ZDO zdo = __instance.GetZDO(uid);
            // Skips silently when no runtime instance exists.
            if (zdo != null) StatsRuntime.Instance?.PreserveVictim(zdo);
        }
    }
}
