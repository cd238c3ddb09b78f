/*
 * Tests gold provenance. Each coin stack carries a JSON list of lot ranges in its custom data,
 * stored under the lots key. Gold Earned counts only fresh units of this world and run that were
 * never credited before. Sales and world pickups are checked through the player and the store, and
 * WorldState.Acquire and Provenance.Take are checked directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlroTec.Domain;
using AlroTec.Networking;
using AlroTec.Persistence;
using UnityEngine;
using Xunit;

namespace AlroTec.Tests;

public class GoldTests : HostTest
{
    private const string Lots = "com.syrizo.bizarehud.lots.v1";
    private static Inventory Bag => Player.m_localPlayer.GetInventory();
    /// <summary>
    /// Single throws unless the bag holds exactly one coin stack.
    /// </summary>
    private static ItemDrop.ItemData CoinStack => Bag.GetAllItems().Single(i => i.m_dropPrefab.name == "Coins");
    /// <summary>
    /// Reading the lots entry through the indexer throws if the stack has no ranges.
    /// </summary>
    private static List<LotRange> Ranges(ItemDrop.ItemData item) => Json.Read<List<LotRange>>(item.m_customData[Lots]);

    [Fact]
    public void Sales_and_world_coins_are_credited_once_while_own_stacked_foreign_moved_and_loaded_coins_stay_neutral()
    {
        StartServer();
        var pelts = new ItemDrop.ItemData { m_dropPrefab = new GameObject("DeerHide"), m_stack = 7, m_value = 5 };
        Bag.AddItem(pelts);
        var store = new StoreGui { m_coinPrefab = CoinPrefab, m_sellItem = pelts };
        // Seven pelts worth 5 each are credited as 35 gold.
        TradersExtended.StorePanel.SellSelectedItem(store, 2);
        store.SellItem();
        Host.Frames(0.3f);
        Assert.Equal("Gold Earned: 35", Row("Gold Earned"));

        ItemDrop world = Drop(Coins(7), 50f);
        Host.Frames(0.2f);
        // Seven world coins raise the total to 35 + 7 = 42.
        Player.m_localPlayer.Pickup(world.gameObject);
        Host.Frames(0.2f);
        Assert.Equal("Gold Earned: 42", Row("Gold Earned"));

        // The player's own ten coins, dropped and picked up again, stay neutral.
        Player.m_localPlayer.DropItem(Bag, CoinStack, 10);
        Host.Frames(0.2f);
        Player.m_localPlayer.Pickup(ZNetScene.instance.m_instances.Values.Single(v => v.GetComponent<ItemDrop>() != null).gameObject);
        ItemDrop first = Drop(Coins(5), 60f);
        Drop(Coins(3), 61f);
        Host.Frames(0.2f);
        // The two drops of 5 and 3 coins merge on the ground into one stack of 8, and picking it
        // up gives 42 + 8 = 50.
        Assert.Equal(8, first.m_itemData.m_stack);
        Player.m_localPlayer.Pickup(first.gameObject);
        Host.Frames(0.2f);
        Assert.Equal("Gold Earned: 50", Row("Gold Earned"));

        ItemDrop.ItemData foreign = Coins(6);
        // These coins are fresh but belong to another world, so picking them up, splitting the
        // stack and loading coins all leave the total at 50.
        foreign.m_customData[Lots] = Json.Write(new List<LotRange> { new() { Lot = Guid.NewGuid().ToString("N"), Count = 6, Fresh = true, Run = StatsRuntime.Instance.RunId, World = "9999" } });
        Player.m_localPlayer.Pickup(Drop(foreign, 70f).gameObject);
        Bag.MoveItemToThis(Bag, CoinStack, 4);
        Bag.Load([Coins(100)]);
        Host.Frames(2.5f);
        Assert.Equal("Gold Earned: 50", Row("Gold Earned"));
    }

    [Fact]
    public void A_split_of_ten_coins_into_six_and_four_keeps_their_ranges()
    {
        StartServer();
        Bag.Load([Coins(10)]);
        Bag.MoveItemToThis(Bag, CoinStack, 4);
        var ranges = Bag.GetAllItems().Select(i => Ranges(i).Single()).ToList();
        // Coins loaded into the bag are not fresh. Moving 4 off the 10 leaves ranges starting at 0
        // with 6 coins and at 6 with 4, both in the same lot.
        Assert.Equal([(0L, 6L), (6L, 4L)], ranges.Select(r => (r.Start, r.Count)));
        Assert.Equal(ranges[0].Lot, ranges[1].Lot);
        Assert.All(ranges, r => Assert.False(r.Fresh));
    }

    [Fact]
    public void Acquire_credits_only_uncovered_fresh_units_and_one_bad_range_rejects_the_batch()
    {
        var state = new WorldState { World = "w" };
        state.Start(ArenaDifficulty.Normal);
        state.Join("p", "Ragnar");
        string run = state.CurrentRun, lot = new('a', 32);
        LotRange Range(long start, long count, bool fresh = true, string world = "w") => new() { Lot = lot, Start = start, Count = count, Fresh = fresh, Run = run, World = world };
        // Overlaps are credited once: 0-10 gives 10, 5-15 gives only its new 5, and 15-20 gives 5.
        // The credited ranges merge into a single 0-20.
        Assert.Equal(10, state.Acquire("p", run, [Range(0, 10)]));
        Assert.Equal(5, state.Acquire("p", run, [Range(5, 10)]));
        Assert.Equal(5, state.Acquire("p", run, [Range(15, 5)]));
        Assert.Equal((0L, 20L), state.Credited[lot].Select(r => (r.Start, r.Count)).Single());
        // Units that aren't fresh give 0.
        Assert.Equal(0, state.Acquire("p", run, [Range(20, 5, fresh: false)]));
        // One range from another world makes the whole batch throw, so its valid 30-35 range isn't
        // credited either. An empty range throws too, which leaves gold at 20.
        Assert.Throws<InvalidOperationException>(() => state.Acquire("p", run, [Range(30, 5), Range(40, 5, world: "x")]));
        Assert.Throws<InvalidOperationException>(() => state.Acquire("p", run, [Range(50, 0)]));
        Assert.Equal(20, state.Get(run, "p").Gold);
    }

    [Fact]
    public void Provenance_take_slices_from_the_front_and_never_creates_coins()
    {
        var source = new List<LotRange> { new() { Lot = "a", Count = 3 }, new() { Lot = "b", Start = 10, Count = 5 } };
        // Taking 4 from [a 0+3, b 10+5] takes all of a and one unit of b, leaving b at 11 with 4.
        Assert.Equal([("a", 0L, 3L), ("b", 10L, 1L)], Provenance.Take(source, 4).Select(r => (r.Lot, r.Start, r.Count)));
        Assert.Equal(("b", 11L, 4L), source.Select(r => (r.Lot, r.Start, r.Count)).Single());
        // Asking for 5 of the 4 left throws and leaves the source untouched.
        Assert.Throws<InvalidOperationException>(() => Provenance.Take(source, 5));
        Assert.Equal(4, source.Single().Count);
    }
}
