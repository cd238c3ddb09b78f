/*
 * Covers the plug-in's life cycle and a world session. Loading without the mods patches
 * Character.ApplyDamage, binds the HUD scale at 0.65, logs that Expand World Prefabs is absent,
 * and adds the panel and the settings row. Unloading removes all of these. A session shows the
 * initial counters on entry, and state.json receives the peer only when the world is left.
 */
using System.IO;
using AlroTec;
using AlroTec.Networking;
using HarmonyLib;
using Xunit;

namespace AlroTec.Tests;

public class LoadAndSessionTests : HostTest
{
    [Fact]
    public void Load_patches_and_warns_without_expand_world_then_unload_removes_everything()
    {
        Host.StartWorld();
        Plugin plugin = Host.Load<Plugin>();
        Host.Frames(0.2f);
        var applyDamage = AccessTools.Method(typeof(Character), "ApplyDamage");
        Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(applyDamage).Owners);
        Assert.Equal(0.65f, plugin.Config.Bind("HUD", "Scale", 0f, "").Value);
        Assert.Contains("Expand World Prefabs absent", Log.ToString());
        Assert.Equal("Kills: 0", Row("Kills"));
        UnityEngine.Transform settingsList = Settings.Open().transform.Find("Graphics/List");
        Assert.NotNull(settingsList.Find("MelvotraHudScale"));

        Host.Unload(plugin);
        // GetPatchInfo can return null once nothing patches the method, so null counts as empty.
        Assert.Empty(Harmony.GetPatchInfo(applyDamage)?.Owners ?? []);
        Assert.Empty(GameHost.PanelRows());
        Assert.Null(settingsList.Find("MelvotraHudScale"));
    }

    [Fact]
    public void Entering_a_world_brings_a_snapshot_and_leaving_checkpoints_the_state()
    {
        StartServer();
        Assert.Contains("Arena adapter installed for Expand World Prefabs 1.63", Log.ToString());
        Assert.Equal(["Kills: 0", "Gold Earned: 0", "Score: 0", "Best score: 0"], GameHost.PanelRows()[1..]);
        Host.AddPeer(77, 2002, "Bjorn", new ZSteamSocket("76561190000000002"));
        Host.Frames(2f);
        // After two seconds the joined peer is still missing from state.json. Leaving the world
        // writes its key, made of the platform account and the player id.
        Assert.DoesNotContain("Bjorn", File.ReadAllText(Path.Combine(WorldFolder, "state.json")));

        Host.LeaveWorld();
        Assert.Null(StatsRuntime.Instance.Current);
        Assert.Contains("Steam_76561190000000002:2002", File.ReadAllText(Path.Combine(WorldFolder, "state.json")));
    }
}
