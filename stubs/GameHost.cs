// The host's part, which the game and the mod loader do around the plug-in: a world (server, client
// or dedicated server), its prefabs, players and peers, the game HUD, loading and unloading
// plug-ins, and running frames. The start (example/) and the tests both use it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;

public sealed class GameHost : IDisposable
{
    public const long WorldUID = 5123456789L, LocalUID = 2100000001L, ServerUID = 2100000009L, LocalPlayerID = 1001L;

    public GameHost(string folder)
    {
        Reset();
        Paths.ConfigPath = Path.Combine(folder, "config");
    }

    public static string DataDirectory => Path.Combine(Paths.ConfigPath, "AlroTec", "data");

    private static void Reset()
    {
        foreach (PluginInfo info in Chainloader.PluginInfos.Values.Reverse().ToArray()) Chainloader.Unload(info.Instance);
        FrameLoop.Reset();
        ClearWorld();
        TextViewer.instance = null;
        Menu.m_visible = Console.m_visible = Minimap.m_open = Application.isBatchMode = false;
        Application.isFocused = true;
        Screen.width = 1920; Screen.height = 1080;
        Localization.s_words.Clear();
        Localization.instance.SetLanguage("English");
        ZInput.SetMouseButton(false);
        ZInput.pointerPosition = Vector2.zero;
    }

    // A world of this process: a server, a client of a server peer, or a dedicated server
    // (headless: no graphics, no local player, no HUD).
    public void StartWorld(bool server = true, bool headless = false, long world = WorldUID)
    {
        Application.isBatchMode = headless;
        ZNet.instance = new ZNet(server, world, LocalUID);
        ZRoutedRpc.instance = new ZRoutedRpc();
        ZDOMan.instance = new ZDOMan(LocalUID);
        RandEventSystem.instance = new RandEventSystem();
        ZNetScene scene = ZNetScene.instance = new ZNetScene();
        scene.AddPrefab("Boar", typeof(ZNetView), typeof(Character)).GetComponent<Character>().m_health = 20f;
        Character boss = scene.AddPrefab("Eikthyr", typeof(ZNetView), typeof(Character)).GetComponent<Character>();
        boss.m_health = 500f; boss.m_boss = true;
        scene.AddPrefab("Spawner_Boar", typeof(ZNetView), typeof(CreatureSpawner)).GetComponent<CreatureSpawner>().m_creaturePrefab = scene.GetPrefab("Boar");
        scene.AddPrefab("itemstandh", typeof(ZNetView));
        scene.AddPrefab("piece_Lavalantern", typeof(ZNetView));
        GameObject coins = scene.AddPrefab("Coins", typeof(ZNetView), typeof(ItemDrop));
        coins.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = coins;
        if (!server) AddPeer(ServerUID, 0, "", new ZSteamSocket("76561190000000009")).m_server = true;
        if (headless) return;
        SpawnPlayer(LocalPlayerID, "Ragnar", true);
        new GameObject("InventoryGui", typeof(InventoryGui));
        RebuildHud();
    }

    public ZNetPeer AddPeer(long uid, long playerID, string name, ISocket socket)
    {
        var peer = new ZNetPeer { m_uid = uid, m_playerID = playerID, m_playerName = name, m_socket = socket };
        ZNet.instance.m_peers.Add(peer);
        return peer;
    }

    public Player SpawnPlayer(long id, string name, bool local)
    {
        var player = new GameObject("Player", typeof(Player)).GetComponent<Player>();
        player.m_playerID = id;
        player.m_playerName = name;
        if (local) Player.m_localPlayer = player;
        return player;
    }

    // The game (re)builds its HUD: a new Hud with a new root.
    public Hud RebuildHud()
    {
        if (Hud.instance != null) UnityEngine.Object.Destroy(Hud.instance.gameObject);
        return new GameObject("Hud", typeof(Hud)).GetComponent<Hud>();
    }

    public void LoadMods()
    {
        Chainloader.Load(typeof(ExpandWorld.Prefab.EWP));
        Chainloader.Load(typeof(ServerDevcommands.ServerDevcommandsPlugin));
    }

    public T Load<T>() where T : BaseUnityPlugin => (T)Chainloader.Load(typeof(T));
    public void Unload(BaseUnityPlugin plugin) => Chainloader.Unload(plugin);
    public void Frames(float seconds) => FrameLoop.Run(seconds);

    // Leaving the world: the player and screens go, then the network objects.
    public void LeaveWorld()
    {
        foreach (var behaviour in new MonoBehaviour[] { Player.m_localPlayer, Hud.instance, InventoryGui.instance }) if (behaviour != null) UnityEngine.Object.Destroy(behaviour.gameObject);
        ClearWorld();
        FrameLoop.Step(0.1f);
    }

    private static void ClearWorld()
    {
        ZNet.instance = null; ZRoutedRpc.instance = null; ZDOMan.instance = null; ZNetScene.instance = null; RandEventSystem.instance = null;
    }

    // The texts of the panel's shown rows, top to bottom.
    public static List<string> PanelRows()
    {
        Transform panel = Hud.instance == null ? null : Hud.instance.m_rootObject.transform.Find("AlroTec");
        var rows = new List<string>();
        for (int i = 0; panel != null && panel.gameObject.activeSelf && i < panel.childCount; i++)
        {
            Text text = panel.GetChild(i).gameObject.GetComponent<Text>();
            if (text != null && text.gameObject.activeSelf) rows.Add(text.text);
        }
        return rows;
    }

    public void Dispose() => Reset();
}
