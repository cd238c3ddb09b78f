/*
 * Tests the HUD panel, a child named AlroTec under the game HUD root. It checks the time row, that
 * the panel hides with the game HUD, dragging while the inventory is open, the scale setting and
 * its settings slider, localization, and size and placement. Positions are saved as fractions of
 * the screen, and the panel is kept fully on screen.
 */
using System;
using AlroTec.Networking;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace AlroTec.Tests;

public class HudTests : HostTest
{
    /// <summary>
    /// The panel is looked up again on each access so the tests find the new panel after a rebuild.
    /// </summary>
    private static GameObject Panel => Hud.instance.m_rootObject.transform.Find("AlroTec").gameObject;
    private static RectTransform PanelRect => (RectTransform)Panel.transform;

    /// <summary>
    /// Press, move and release each get a tenth of a second of frames, so the panel sees every
    /// phase of the drag.
    /// </summary>
    private void Drag(Vector2 from, Vector2 to)
    {
        ZInput.pointerPosition = from;
        ZInput.SetMouseButton(true);
        Host.Frames(0.1f);
        ZInput.pointerPosition = to;
        Host.Frames(0.1f);
        ZInput.SetMouseButton(false);
        Host.Frames(0.1f);
    }

    [Fact]
    public void The_panel_shows_the_run_time_without_wrapping_hides_with_the_game_hud_and_follows_a_rebuilt_hud()
    {
        StartServer();
        // Moving the start back 26 hours shows the hours as 26 instead of wrapping them into days.
        StatsRuntime.Instance.State.Active.StartedUtcTicks -= TimeSpan.FromHours(26).Ticks;
        Host.Frames(2f);
        Assert.StartsWith("Time: 26:00:0", Row("Time"));

        Hud.instance.m_userHidden = true;
        Host.Frames(0.1f);
        Assert.False(Panel.activeSelf);
        Hud.instance.m_userHidden = false;
        Hud.instance.m_loadingScreen.gameObject.SetActive(true);
        Host.Frames(0.1f);
        Assert.False(Panel.activeSelf);
        Hud.instance.m_loadingScreen.gameObject.SetActive(false);
        Host.Frames(0.1f);
        Assert.True(Panel.activeSelf);
        GameObject old = Panel;

        Host.RebuildHud();
        Host.Frames(0.1f);
        // Unity's overloaded equality makes a destroyed panel compare equal to null, so the
        // rebuild replaced the old panel.
        Assert.True(old == null);
        Assert.Equal("Kills: 0", Row("Kills"));
        // Without a local player the panel hides.
        UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
        Host.Frames(0.1f);
        Assert.False(Panel.activeSelf);
    }

    [Fact]
    public void With_the_inventory_open_a_drag_moves_the_panel_on_screen_and_saves_a_place_that_holds_after_a_rebuild()
    {
        Plugin plugin = StartServer();
        GameObject header = Panel.transform.Find("DragHeader").gameObject;
        // The drag header appears only while the inventory is open, and its label fills the whole
        // header.
        Assert.False(header.activeSelf);
        InventoryGui.instance.Show();
        Host.Frames(0.1f);
        Assert.True(header.activeSelf);
        Transform label = header.transform.Find("Label");
        Assert.Equal("Drag panel to move", label.gameObject.GetComponent<Text>().text);
        Rect headerRect = header.GetComponent<RectTransform>().rect, labelRect = label.GetComponent<RectTransform>().rect;
        Assert.Equal((headerRect.width, headerRect.height), (labelRect.width, labelRect.height));

        // A drag far past the top-right corner is clamped and saved as the fraction (1, 0). At
        // scale 0.65 the 304-wide panel is 197.6 wide, giving x = 1920 - 197.6 = 1722.4 and y =
        // -24 * 0.65 = -15.6.
        Drag(new Vector2(30f, 870f), new Vector2(5000f, 5000f));
        Assert.Equal(new Vector2(1f, 0f), plugin.Config.Bind("HUD", "Position", Vector2.zero, "").Value);
        Vector2 placed = PanelRect.anchoredPosition;
        Assert.Equal(new Vector2(1920f - 304f * 0.65f, -24f * 0.65f), placed);

        Host.RebuildHud();
        Host.Frames(0.1f);
        Assert.Equal(placed, PanelRect.anchoredPosition);
        // Drags are ignored while an item is being dragged and while the minimap is open, so the
        // position stays where it was.
        InventoryGui.instance.SetupDragItem(new ItemDrop.ItemData());
        Drag(new Vector2(1800f, 1070f), new Vector2(100f, 100f));
        InventoryGui.instance.SetupDragItem(null);
        Minimap.m_open = true;
        Drag(new Vector2(1800f, 1070f), new Vector2(100f, 100f));
        Assert.Equal(placed, PanelRect.anchoredPosition);
    }

    [Fact]
    public void Hud_scale_scales_the_panel_and_the_settings_slider_previews_then_commits_on_apply_and_reverts_on_back()
    {
        Plugin plugin = StartServer();
        var scale = plugin.Config.Bind("HUD", "Scale", 0f, "");
        // Changing the configured scale takes effect on the panel at once.
        scale.Value = 1.5f;
        Assert.Equal(1.5f, Panel.transform.localScale.x);
        scale.Value = 0.65f;

        Transform row = Settings.Open().transform.Find("Graphics/List/MelvotraHudScale");
        Assert.Equal("65%", row.Find("Info/Value").gameObject.GetComponent<TMP_Text>().text);
        // The slider works in percent: 120 previews a scale of 1.2. Back restores 0.65 without
        // touching the config, while Apply writes 1.2 to it.
        row.gameObject.GetComponent<Slider>().value = 120f;
        Assert.Equal(1.2f, Panel.transform.localScale.x, 4);
        Settings.instance.OnBack();
        Assert.Equal(0.65f, Panel.transform.localScale.x);
        Assert.Equal(0.65f, scale.Value);

        Settings.Open().transform.Find("Graphics/List/MelvotraHudScale").gameObject.GetComponent<Slider>().value = 120f;
        Settings.instance.ApplyAndClose();
        Assert.Equal(1.2f, scale.Value, 4);
        Assert.Equal(1.2f, Panel.transform.localScale.x, 4);
    }

    [Fact]
    public void Switching_the_language_changes_the_panels_and_the_sliders_labels_and_back()
    {
        StartServer();
        TMP_Text label = Settings.Open().transform.Find("Graphics/List/MelvotraHudScale/Label").gameObject.GetComponent<TMP_Text>();
        Localization.instance.SetLanguage("Russian");
        // Every row and the slider label switch language, then switch back.
        Assert.Equal(["Убийства: 0", "Заработано золота: 0", "Очки: 0", "Рекорд: 0"], GameHost.PanelRows()[1..]);
        Assert.Equal("Масштаб HUD Melvotra", label.text);
        Localization.instance.SetLanguage("English");
        Assert.Equal("Kills: 0", Row("Kills"));
        Assert.Equal("Melvotra HUD Scale", label.text);
    }

    [Fact]
    public void The_panel_is_at_least_304_wide_204_or_394_high_stays_on_a_smaller_screen_and_placed_by_saved_fractions()
    {
        Plugin plugin = StartServer();
        // The panel is 304 by 204 alone, and grows to 394 high once a peer has joined.
        Assert.Equal((304f, 204f), (PanelRect.rect.width, PanelRect.rect.height));
        Host.AddPeer(77, 2002, "Bjorn", new ZSteamSocket("76561190000000002"));
        Host.Frames(2f);
        Assert.Equal(394f, PanelRect.rect.height);

        // A 150 by 100 screen is narrower than the 197.6-wide scaled panel, so the panel is pinned
        // at x = 0 with its top offset of -15.6.
        Screen.width = 150;
        Screen.height = 100;
        Host.Frames(0.1f);
        Assert.Equal(new Vector2(0f, -24f * 0.65f), PanelRect.anchoredPosition);

        Screen.width = 1920;
        Screen.height = 1080;
        // The saved fraction (0.5, 0.5) places the panel halfway across its free range. That gives
        // x = (1920 - 197.6) / 2 = 861.2, and y = (-15.6 - 1080 + 256.1) / 2 = -419.75 with the
        // 394-high panel.
        plugin.Config.Bind("HUD", "Position", Vector2.zero, "").Value = new Vector2(0.5f, 0.5f);
        Host.RebuildHud();
        Host.Frames(0.1f);
        Assert.Equal((1920f - 304f * 0.65f) / 2f, PanelRect.anchoredPosition.x, 3);
        Assert.Equal((-24f * 0.65f - 1080f + 394f * 0.65f) / 2f, PanelRect.anchoredPosition.y, 3);
    }
}
