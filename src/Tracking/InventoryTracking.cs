/*
 * Tracks where coin stacks came from by storing, in each coin item's custom data, a JSON list of
 * lot ranges whose counts add up to the stack size. Begin and End bracket a game action and may
 * nest; the first Begin creates an Operation that snapshots the ranges of every coin item it is
 * shown. Only the outermost End finishes it. Finish gives surviving items their old ranges, moves
 * ranges from vanished or shrunk stacks to items that grew, and creates new ranges for gains it
 * cannot explain. Fresh ranges held in the local inventory are then reported to StatsRuntime and
 * marked not fresh. Loading disables tracking, and RewardDepth marks unexplained gains as fresh.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using AlroTec.Domain;
using AlroTec.Networking;
using AlroTec.Persistence;

namespace AlroTec.Tracking;
public static class InventoryTracking
{
    private const string Key = "com.syrizo.bizarehud.lots.v1";
    private static readonly HashSet<Inventory> Audited = new();
    private static readonly MethodInfo SaveDrop = AccessTools.Method(typeof(ItemDrop), "Save");
    private static readonly FieldInfo DropInstances = AccessTools.Field(typeof(ItemDrop), "s_instances");
    private static Operation _operation;
    /// <summary>
    /// Counts nested Begin calls that joined the current operation; only the End that brings it
    /// back to zero finishes it.
    /// </summary>
    private static int _depth;
    public static int Loading;
    public static int RewardDepth;
    /// <summary>
    /// Coins are recognised only by their drop prefab being named "Coins".
    /// </summary>
    public static bool Currency(ItemDrop.ItemData item) => item.m_dropPrefab != null && item.m_dropPrefab.name == "Coins";
    private static Inventory Local => Player.m_localPlayer == null ? null : Player.m_localPlayer.GetInventory();
    public static void Clear()
    {
        _operation = null; RewardDepth = Loading = _depth = 0; Audited.Clear();
    }

    public static void Audit(Inventory inventory)
    {
        // Skipped while an operation is open, because that operation will reconcile and credit
        // these items itself.
        if (_operation != null || Loading > 0) return;
        foreach (var coins in inventory.GetAllItems().Where(Currency)) Read(coins, false);
        Audited.Add(inventory);
        if (StatsRuntime.Instance != null && StatsRuntime.Instance.RunId.Length > 0)
        {
            // If a report is not acknowledged, the exception is logged and the fresh flags stay
            // set, so a later Audit or Finish tries again.
            try { Credit(inventory); }
            catch (System.Exception ex) { StatsRuntime.Instance.Warn("Pending carrier acquisition deferred: " + ex.Message); }
        }
    }

    /// <summary>
    /// Returns the stored ranges when they pass the checks, otherwise stores and returns one new
    /// range covering the whole stack. The fresh flag only matters when no ranges were stored yet.
    /// </summary>
    private static List<LotRange> Read(ItemDrop.ItemData item, bool fresh, string stableLot = null)
    {
        if (item.m_customData.TryGetValue(Key, out var json))
        {
            try
            {
                var ranges = Json.Read<List<LotRange>>(json);
                // Checks: at most 256 ranges, each count positive, start not negative, start plus
                // count not past long.MaxValue, and counts summing to the stack, e.g. a stack of
                // 10 passes with counts 4 and 6 but not with 4 and 5.
                if (ranges.Count <= 256 && ranges.All(r => r.Count > 0 && r.Start >= 0 && r.Start <= long.MaxValue - r.Count) && ranges.Sum(r => r.Count) == item.m_stack)
                {
                    var world = StatsRuntime.Instance?.WorldId ?? "";
                    // Coins carrying ranges from another world all lose their fresh flag, so they
                    // are never credited in this world.
                    if (world.Length > 0 && ranges.Any(r => r.World.Length > 0 && r.World != world))
                    {
                        foreach (var range in ranges) range.Fresh = false;
                        Write(item, ranges);
                    }
                    return ranges;
                }
            }
            catch (System.Exception ex) when (ex is Newtonsoft.Json.JsonException || ex is System.OverflowException || ex is System.InvalidOperationException) { }
            StatsRuntime.Instance?.Warn("Invalid currency provenance quarantined as neutral");
            // Stored data that fails the checks is replaced by a non-fresh range, whatever the
            // caller asked for.
            fresh = false;
        }
        var created = new List<LotRange>();
        // A stack of zero gets an empty list.
        if (item.m_stack > 0)
        {
            var range = Provenance.Create(item.m_stack, fresh, StatsRuntime.Instance?.RunId ?? "");
            range.World = StatsRuntime.Instance?.WorldId ?? "";
            if (stableLot != null) range.Lot = stableLot;
            created.Add(range);
        }
        Write(item, created);
        return created;
    }
    private static void Write(ItemDrop.ItemData item, List<LotRange> ranges)
    {
        var json = Json.Write(ranges);
        // Writes only when the JSON differs, so an unchanged stack keeps identical custom data.
        if (!item.m_customData.TryGetValue(Key, out var previous) || previous != json) item.m_customData[Key] = json;
    }
    public static void Begin(Inventory inventory, object[] args)
    {
        // Without an active run nothing is captured and the depth is not raised.
        if (Loading > 0 || StatsRuntime.Instance == null || StatsRuntime.Instance.RunId.Length == 0) return;
        _operation ??= new Operation();
        _depth++;
        if (inventory != null) _operation.Add(inventory);
        foreach (var arg in args)
        {
            if (arg is Inventory child) _operation.Add(child);
            // Coin items passed as arguments are captured as loose items with no ground drop.
            if (arg is ItemDrop.ItemData loose && Currency(loose)) _operation.AddLoose(loose, null);
        }
    }

    public static void Pickup(Humanoid humanoid, GameObject go)
    {
        var drop = go == null ? null : go.GetComponent<ItemDrop>();
        if (drop != null) drop.Load();
        // The drop is loaded before Begin, so the data captured below is the loaded data.
        Begin(humanoid.GetInventory(), System.Array.Empty<object>());
        if (_operation != null && drop != null && Currency(drop.m_itemData)) _operation.AddLoose(drop.m_itemData, drop);
    }

    public static void GroundStack(ItemDrop receiver)
    {
        Begin(null, System.Array.Empty<object>());
        if (_operation == null || !Currency(receiver.m_itemData)) return;
        // Iterates a copy of the drop list and picks every owned, valid coin drop within 4 units,
        // including the receiver at distance 0.
        foreach (var drop in (DropInstances?.GetValue(null) as IEnumerable<ItemDrop> ?? System.Array.Empty<ItemDrop>()).ToArray())
        {
            if (drop == null || !Currency(drop.m_itemData) || Vector3.Distance(receiver.transform.position, drop.transform.position) > 4f) continue;
            var view = drop.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) continue;
            drop.Load();
            _operation.AddLoose(drop.m_itemData, drop);
        }
    }

    /// <summary>
    /// Drops created during the operation are counted among the final items, so they can inherit
    /// ranges.
    /// </summary>
    public static void Output(ItemDrop drop) { if (_operation != null && drop != null && Currency(drop.m_itemData)) _operation.Outputs.Add(drop); }
    public static void End()
    {
        // An End with no open operation or no counted Begin is ignored.
        if (_operation == null || _depth == 0 || --_depth != 0) return;
        // The operation is detached before Finish, so a failure cannot leave it open for later
        // Begin calls.
        var operation = _operation; _operation = null;
        try { operation.Finish(); }
        catch (System.Exception ex) { StatsRuntime.Instance?.Warn("Currency reconciliation deferred: " + ex); }
    }

    private static void Credit(Inventory inventory)
    {
        foreach (var item in inventory.GetAllItems().Where(Currency))
        {
            var ranges = Read(item, false);
            // Sends one "gold" report per run id covering that item's fresh ranges; a refused
            // report throws before this item's flags are cleared.
            foreach (var runRanges in ranges.Where(r => r.Fresh && r.Run.Length > 0).GroupBy(r => r.Run))
                if (!StatsRuntime.Instance.Submit(new Report { Kind = "gold", Run = runRanges.Key, Ranges = Provenance.Copy(runRanges) }))
                    throw new System.InvalidOperationException("Acquisition remains unacknowledged in its carrier");
            foreach (var range in ranges) range.Fresh = false;
            Write(item, ranges);
        }
    }
    private sealed class Before { public int Count; public List<LotRange> Ranges = new(); }
    private sealed class Operation
    {
        private readonly Dictionary<ItemDrop.ItemData, Before> _before = new();
        private readonly HashSet<Inventory> _inventories = new();
        private readonly Dictionary<ItemDrop.ItemData, ItemDrop> _loose = new();
        public readonly List<ItemDrop> Outputs = new();
        /// <summary>
        /// Reward mode is fixed when the operation is created; RewardScope raises RewardDepth
        /// before calling Begin.
        /// </summary>
        private readonly bool _reward = RewardDepth > 0;
        public void Add(Inventory inventory)
        {
            if (!_inventories.Add(inventory)) return;
            var external = inventory != Local;
            // Coins with no stored ranges start fresh in any inventory other than the local
            // player's.
            foreach (var item in inventory.GetAllItems().Where(Currency)) Capture(item, external);
            if (inventory == Local) Audited.Add(inventory);
        }
        public void AddLoose(ItemDrop.ItemData item, ItemDrop drop)
        {
            // An item already inside a tracked inventory has been captured there.
            if (_inventories.Any(i => i.ContainsItem(item))) return;
            // A later call that brings a real drop replaces an entry recorded without one.
            if (!_loose.ContainsKey(item) || drop != null) _loose[item] = drop;
            string stable = null;
            var view = drop == null ? null : drop.GetComponent<ZNetView>();
            // A valid network view gives a lot id built from the world id and the ZDO id.
            if (view != null && view.IsValid()) stable = "drop:" + StatsRuntime.Instance?.WorldId + ":" + view.GetZDO().m_uid;
            Capture(item, drop != null || _reward, stable);
        }
        private void Capture(ItemDrop.ItemData item, bool fresh, string stable = null)
        {
            // Only the first capture of an item is kept, so the snapshot shows its state at the
            // start.
            if (!_before.ContainsKey(item)) _before[item] = new Before { Count = item.m_stack, Ranges = Provenance.Copy(Read(item, fresh, stable)) };
        }

        public void Finish()
        {
            var final = new HashSet<ItemDrop.ItemData>();
            foreach (var inventory in _inventories) foreach (var item in inventory.GetAllItems().Where(Currency)) final.Add(item);
            // A loose drop whose network view is gone or invalid counts as consumed, so all its
            // ranges go to the shared pool.
            foreach (var loose in _loose) if (loose.Value != null && loose.Value.GetComponent<ZNetView>() != null && loose.Value.GetComponent<ZNetView>().IsValid()) final.Add(loose.Key);
            foreach (var output in Outputs) if (output != null) final.Add(output.m_itemData);
            var assigned = new Dictionary<ItemDrop.ItemData, List<LotRange>>();
            var ancestry = new List<LotRange>();
            foreach (var before in _before)
            {
                var ranges = Provenance.Copy(before.Value.Ranges);
                // A surviving item keeps up to min(old count, new stack) of its old ranges, and
                // whatever Take leaves in the copy joins the pool; e.g. 10 coins shrinking to 6
                // keep 6 and pool 4.
                var known = final.Contains(before.Key) ? System.Math.Min(before.Value.Count, before.Key.m_stack) : 0;
                assigned[before.Key] = Provenance.Take(ranges, known); ancestry.AddRange(ranges);
            }
            foreach (var item in final)
            {
                if (!assigned.TryGetValue(item, out var ranges)) assigned[item] = ranges = new List<LotRange>();
                var missing = item.m_stack - ranges.Sum(r => r.Count);
                var available = ancestry.Sum(r => r.Count);
                var transferred = System.Math.Min(missing, available);
                // Growth is filled from the pool first: a new stack of 7 with 4 pooled takes 4 and
                // still misses 3.
                ranges.AddRange(Provenance.Take(ancestry, transferred)); missing -= transferred;
                if (missing > 0)
                {
                    if (!_reward) StatsRuntime.Instance?.Warn("Unclassified positive currency mutation held neutral: " + missing);
                    // The rest becomes a new range, fresh only inside a reward scope.
                    var range = Provenance.Create(missing, _reward, StatsRuntime.Instance?.RunId ?? "");
                    range.World = StatsRuntime.Instance?.WorldId ?? "";
                    ranges.Add(range);
                }
                Write(item, ranges);
            }
            // Saves the changed custom data into each drop's network state, before Credit can
            // throw for an unacknowledged report.
            foreach (var drop in _loose.Values.Concat(Outputs)) if (drop != null) SaveDrop?.Invoke(drop, null);
            if (Local != null && _inventories.Contains(Local)) Credit(Local);
        }
    }
}

/// <summary>
/// Raises RewardDepth before Begin so the operation it opens counts unexplained gains as fresh
/// rewards. Dispose can run twice safely, and it lowers the depth again even if End throws.
/// </summary>
public sealed class RewardScope : System.IDisposable
{
    private bool _disposed;
    public RewardScope(Inventory inventory)
    {
        InventoryTracking.RewardDepth++;
        InventoryTracking.Begin(inventory, System.Array.Empty<object>());
    }
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { InventoryTracking.End(); } finally { InventoryTracking.RewardDepth--; }
    }
}
