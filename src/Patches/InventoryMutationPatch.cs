/*
 * Harmony patches that bracket inventory changes with InventoryTracking.Begin and End calls. Each
 * listed Inventory method opens a tracking scope in its prefix and closes it in a finalizer. The
 * finalizer runs even when the patched method throws, so scopes stay paired. While any Load is
 * running, the shared Loading counter is above zero and inventory mutations are not tracked.
 * Drops, pickups and ground stacking also close in finalizers. The sale patch raises RewardDepth
 * around its own scope on the local player's inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using AlroTec.Tracking;

namespace AlroTec.Patches
{
    [HarmonyPatch]
    static class InventoryMutationPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            // Every public or non-public instance overload with one of these names gets the same
            // prefix and finalizer.
            return typeof(Inventory).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(m => new[] { "AddItem", "RemoveItem", "RemoveOneItem", "MoveAll", "MoveItemToThis",
                    "StackAll", "MoveInventoryToGrave" }.Contains(m.Name));
        }

        static void Prefix(Inventory __instance, object[] __args, out bool __state)
        {
            // __state records whether Begin ran, so the finalizer calls End only for a scope it
            // opened.
            __state = InventoryTracking.Loading == 0;
            if (__state) InventoryTracking.Begin(__instance, __args);
        }

        static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state) InventoryTracking.End();
            // Returning the exception unchanged lets it propagate as if unpatched.
            return __exception;
        }
    }

    [HarmonyPatch]
    static class InventoryLoadPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            // GetMethods without flags returns only public methods, so only public Load overloads
            // raise the counter.
            return typeof(Inventory).GetMethods().Where(m => m.Name == "Load");
        }

        /// <summary>
        /// A counter keeps nested loads balanced: tracking resumes only after every Load has left
        /// through its finalizer.
        /// </summary>
        static void Prefix() { InventoryTracking.Loading++; }

        static Exception Finalizer(Exception __exception)
        {
            InventoryTracking.Loading--;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "Pickup")]
    static class PickupPatch
    {
        static void Prefix(Humanoid __instance, UnityEngine.GameObject go) { InventoryTracking.Pickup(__instance, go); }
        static Exception Finalizer(Exception __exception) { InventoryTracking.End(); return __exception; }
    }

    [HarmonyPatch(typeof(Humanoid), "DropItem")]
    static class DropPatch
    {
        static void Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        { InventoryTracking.Begin(inventory ?? __instance.GetInventory(), new object[] { item }); }
        static Exception Finalizer(Exception __exception) { InventoryTracking.End(); return __exception; }
    }

    [HarmonyPatch(typeof(ItemDrop), "DropItem")]
    static class DropOutputPatch
    {
        static void Postfix(ItemDrop __result) { InventoryTracking.Output(__result); }
    }

    [HarmonyPatch(typeof(ItemDrop), "AutoStackItems")]
    static class GroundStackPatch
    {
        static void Prefix(ItemDrop __instance) { InventoryTracking.GroundStack(__instance); }
        static Exception Finalizer(Exception __exception) { InventoryTracking.End(); return __exception; }
    }

    [HarmonyPatch(typeof(StoreGui), "SellItem")]
    static class SalePatch
    {
        internal static void Prefix()
        {
            InventoryTracking.RewardDepth++;
            // With no local player, Begin receives a null inventory; the argument array is empty.
            InventoryTracking.Begin(Player.m_localPlayer == null ? null : Player.m_localPlayer.GetInventory(), System.Array.Empty<object>());
        }

        internal static Exception Finalizer(Exception __exception)
        {
            // The finally restores RewardDepth even if End throws, so the depth cannot drift
            // upward.
            try { InventoryTracking.End(); }
            finally { InventoryTracking.RewardDepth--; }
            return __exception;
        }
    }
}
