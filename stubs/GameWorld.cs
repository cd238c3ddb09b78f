// Stand-in for the game's creatures, players, items, inventories, spawners, events and trader.
// The methods that the plug-in patches keep the parameter names it binds and are not inlined.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public float m_damage;
    public Character m_attacker;
    public float GetTotalDamage() => m_damage;
    public Character GetAttacker() => m_attacker;
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public bool m_boss;
    private bool m_dead;
    private ZNetView View => GetComponent<ZNetView>();
    public virtual bool IsPlayer() => false;
    public bool IsTamed() => View != null && View.IsValid() && View.GetZDO().GetBool(ZDOVars.s_tamed);
    public bool IsDead() => m_dead;
    public int GetLevel() => View != null && View.IsValid() ? View.GetZDO().GetInt(ZDOVars.s_level, 1) : 1;
    public bool IsBoss() => m_boss;
    /// <summary>
    /// The damage is applied at once on this object. The game sends it as an RPC to the owner of
    /// the character's ZDO, which applies it there.
    /// </summary>
    public void Damage(HitData hit) { if (!m_dead) ApplyDamage(hit); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyDamage(HitData hit)
    {
        m_health -= hit.GetTotalDamage();
        if (m_health > 0f) return;
        m_dead = true;
        OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath() => ZNetScene.instance.Destroy(gameObject);
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new();
    public Inventory GetInventory() => m_inventory;

    // The drop's item goes into the inventory and the drop is destroyed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go)
    {
        var drop = go.GetComponent<ItemDrop>();
        if (drop == null) return false;
        drop.Load();
        m_inventory.AddItem(drop.m_itemData);
        ZNetScene.instance.Destroy(go);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        inventory ??= m_inventory;
        if (amount <= 0 || amount > item.m_stack || !inventory.RemoveItem(item, amount)) return false;
        ItemDrop.DropItem(item, amount, transform.position);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public long m_playerID;
    public string m_playerName = "";
    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }
}

public class BaseAI
{
    /// <summary>
    /// Here only a player against an untamed non-player counts as an enemy. The game decides this
    /// by comparing the two characters' factions.
    /// </summary>
    public static bool IsEnemy(Character a, Character b) => a.IsPlayer() != b.IsPlayer() && !a.IsTamed() && !b.IsTamed();
}

// Spawns its creature once, on its first frame.
public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    private bool m_spawned;
    private void Update() { if (!m_spawned) { m_spawned = true; Spawn(); } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZNetView Spawn() => Object.Instantiate(m_creaturePrefab, null, transform.position).GetComponent<ZNetView>();
}

public class SpawnArea : MonoBehaviour
{
    public GameObject m_prefab;
    private bool m_spawned;
    private void Update() { if (!m_spawned) m_spawned = SpawnOne(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SpawnOne() => Object.Instantiate(m_prefab, null, transform.position) != null;
}

public class SpawnSystem
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject Spawn(GameObject prefab, Vector3 spawnPoint, bool eventSpawner) => Object.Instantiate(prefab, null, spawnPoint);
}

public class RandomEvent
{
    public string m_name = "";
    public Vector3 m_pos;
}

public class RandEventSystem
{
    public static RandEventSystem instance;
    private RandomEvent m_activeEvent;
    public RandomEvent GetCurrentRandomEvent() => m_activeEvent;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        if (ev != null) ev.m_pos = pos;
        m_activeEvent = ev;
    }

    // Restores a saved event.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(RandomEvent ev, Vector3 pos) => SetRandomEvent(ev, pos);
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public int m_value;
        public Dictionary<string, string> m_customData = new();
        public ItemData Clone()
        {
            var clone = (ItemData)MemberwiseClone();
            clone.m_customData = new Dictionary<string, string>(m_customData);
            return clone;
        }
    }

    private static readonly List<ItemDrop> s_instances = new();
    public ItemData m_itemData = new();
    private ZNetView View => GetComponent<ZNetView>();

    private void Awake() { m_itemData = m_itemData.Clone(); s_instances.Add(this); }
    private void Start() => AutoStackItems();
    private void OnDestroy() => s_instances.Remove(this);

    // Reads the stack and custom data back from the ZDO, where Save put them.
    public void Load()
    {
        if (View == null || !View.IsValid()) return;
        ZDO zdo = View.GetZDO();
        m_itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack);
        int count = zdo.GetInt(ZDOVars.s_dataCount, -1);
        if (count < 0) return;
        m_itemData.m_customData.Clear();
        for (int i = 0; i < count; i++) m_itemData.m_customData[zdo.GetString("data_" + i)] = zdo.GetString("data__" + i);
    }

    private void Save()
    {
        if (View == null || !View.IsValid()) return;
        ZDO zdo = View.GetZDO();
        zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        zdo.Set(ZDOVars.s_dataCount, m_itemData.m_customData.Count);
        int i = 0;
        foreach (var pair in m_itemData.m_customData) { zdo.Set("data_" + i, pair.Key); zdo.Set("data__" + i, pair.Value); i++; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position)
    {
        var drop = Object.Instantiate(item.m_dropPrefab, null, position).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    // Merges the drops of the same item lying within 4 units into this one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoStackItems()
    {
        if (View == null || !View.IsOwner()) return;
        foreach (ItemDrop other in s_instances.ToArray())
        {
            if (other == this || other.m_itemData.m_dropPrefab != m_itemData.m_dropPrefab || Vector3.Distance(transform.position, other.transform.position) > 4f) continue;
            other.Load();
            // Stacks add up here with no upper limit. The game stops merging once the item's
            // maximum stack size would be exceeded.
            m_itemData.m_stack += other.m_itemData.m_stack;
            ZNetScene.instance.Destroy(other.gameObject);
        }
        Save();
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    // An item joins the stack of the same item when there is one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData stack = m_inventory.FirstOrDefault(i => i.m_dropPrefab == item.m_dropPrefab);
        if (stack == null) m_inventory.Add(item);
        else if (stack != item) stack.m_stack += item.m_stack;
        // Every item is accepted and true is returned in each case. The game's inventory is a grid
        // of fixed size and returns false when the item does not fit.
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount > item.m_stack) return false;
        item.m_stack -= amount;
        if (item.m_stack == 0) m_inventory.Remove(item);
        return true;
    }

    // Moves part of a stack into a stack of its own here; within one inventory this is a split.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount)
    {
        ItemDrop.ItemData moved = item.Clone();
        moved.m_stack = amount;
        if (!fromInventory.RemoveItem(item, amount)) return false;
        m_inventory.Add(moved);
        return true;
    }

    // Fills the inventory from saved items.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(IEnumerable<ItemDrop.ItemData> items)
    {
        m_inventory.Clear();
        foreach (var item in items) AddItem(item);
    }
}

public class StoreGui
{
    public ItemDrop m_coinPrefab;
    public ItemDrop.ItemData m_sellItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SellItem() => Sell(m_sellItem == null ? 0 : m_sellItem.m_stack);

    // Removes the amount from the local player's inventory and pays its price in coins.
    internal void Sell(int amount)
    {
        Inventory inventory = Player.m_localPlayer.GetInventory();
        if (m_sellItem == null || amount <= 0 || !inventory.RemoveItem(m_sellItem, amount)) return;
        ItemDrop.ItemData coins = m_coinPrefab.m_itemData.Clone();
        coins.m_stack = m_sellItem.m_value * amount;
        inventory.AddItem(coins);
    }
}
