/*
 * Adds a HUD scale slider to the game's graphics settings by cloning the quality slider row once
 * per settings window. Harmony patches install it after GraphicsSettings.Initialize, save it
 * before ApplyAndClose and clear the preview before OnBack. Dragging the slider only previews a
 * scale; Commit writes it to the HudScale setting. The most recently installed instance is kept in
 * _active, and Cleanup undoes every subscription and removes the row.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using Valheim.SettingsGui;
using UnityEngine;
using UnityEngine.UI;

namespace AlroTec.UI;
public sealed class VanillaSettingsIntegration : MonoBehaviour
{
    [HarmonyPatch(typeof(GraphicsSettings), "Initialize")]
    private static class InitializePatch
    {
        private static void Postfix(GraphicsSettings __instance) => Install(__instance);
    }

    [HarmonyPatch(typeof(global::Settings), "ApplyAndClose")]
    private static class SavePatch
    {
        private static void Prefix() => Commit();
    }

    [HarmonyPatch(typeof(global::Settings), "OnBack")]
    private static class BackPatch
    {
        private static void Prefix() => ClosePreview();
    }

    private static VanillaSettingsIntegration _active;
    private Slider _slider;
    private TMP_Text _value;
    private TMP_Text _label;
    private List<Slider> _navigation;
    private Plugin _plugin;
    private bool _finished;
    private bool _disposed;

    internal static void Install(GraphicsSettings graphics)
    {
        var settings = graphics.GetComponentInParent<global::Settings>();
        // Installs at most one component per settings object, and only once the plugin exists.
        if (Plugin.Instance == null || settings == null || settings.GetComponent<VanillaSettingsIntegration>() != null) return;
        var prefab = Traverse.Create(graphics).Field<GameObject>("m_qualitySliderPrefab").Value;
        var row = Instantiate(prefab, prefab.transform.parent);
        row.name = "MelvotraHudScale";
        var component = settings.gameObject.AddComponent<VanillaSettingsIntegration>();
        _active = component;
        component._plugin = Plugin.Instance;
        component._slider = row.GetComponent<Slider>();
        // A new event object drops any listeners copied from the prefab row.
        component._slider.onValueChanged = new Slider.SliderEvent();
        // The slider shows whole percents from 50 to 200, while the setting stores a fraction,
        // e.g. 125 is saved as 1.25.
        component._slider.minValue = 50f;
        component._slider.maxValue = 200f;
        component._slider.wholeNumbers = true;
        component._label = row.transform.Find("Label").GetComponent<TMP_Text>();
        component.RefreshLocalization();
        Localization.OnLanguageChange += component.RefreshLocalization;
        component._value = row.transform.Find("Info/Value").GetComponent<TMP_Text>();
        row.transform.Find("Info/Warning").gameObject.SetActive(false);
        component._navigation = Traverse.Create(graphics).Field<List<Slider>>("m_dynamicQualitySliders").Value;
        var count = component._navigation.Count;
        // Puts the row right after the last dynamic slider, or right after the prefab if the list
        // is empty.
        row.transform.SetSiblingIndex(count > 0 ? component._navigation[count - 1].transform.GetSiblingIndex() + 1 : prefab.transform.GetSiblingIndex() + 1);
        component._navigation.Add(component._slider);
        // Syncs before the listener is added, and SetValueWithoutNotify keeps the sync from
        // raising OnScaleChanged.
        component.SyncConfig(null, EventArgs.Empty);
        component._slider.onValueChanged.AddListener(component.OnScaleChanged);
        component._plugin.HudScale.SettingChanged += component.SyncConfig;
        row.SetActive(true);
        var list = Traverse.Create(graphics).Field<RectTransform>("m_listRoot").Value;
        var vertical = Traverse.Create(graphics).Field<VerticalLayoutGroup>("m_verticalLayoutGroup").Value;
        // The list grows by the row height plus the layout spacing, so the new row fits.
        list.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, list.rect.height + ((RectTransform)row.transform).rect.height + vertical.spacing);
        LayoutRebuilder.MarkLayoutForRebuild(list);
    }

    private void RefreshLocalization() => _label.text = HudLocalization.Text("scale");
    private void SyncConfig(object sender, EventArgs args)
    {
        // A setting of 1.5 shows 150; the preview is cleared because the slider now matches the
        // saved value.
        _slider.SetValueWithoutNotify(_plugin.HudScale.Value * 100f);
        _value.text = Mathf.RoundToInt(_slider.value) + "%";
        _plugin.PreviewScale(null);
    }

    private void OnScaleChanged(float percent)
    {
        _value.text = Mathf.RoundToInt(percent) + "%";
        // Only previews the scale; HudScale stays unchanged until Commit.
        _plugin.PreviewScale(percent / 100f);
    }

    internal static void Commit()
    {
        // _finished makes each instance commit at most once.
        if (_active == null || _active._finished) return;
        var active = _active;
        active._finished = true;
        active._plugin.HudScale.Value = active._slider.value / 100f;
        active._plugin.PreviewScale(null);
    }

    internal static void ClosePreview()
    {
        if (_active == null) return;
        _active._plugin.PreviewScale(null);
    }

    /// <summary>
    /// Cleanup runs before Destroy, and its _disposed guard makes the later OnDestroy call do
    /// nothing.
    /// </summary>
    internal static void Shutdown()
    {
        if (_active == null) return;
        var active = _active;
        active.Cleanup();
        Destroy(active);
    }

    private void OnDestroy() => Cleanup();
    private void Cleanup()
    {
        if (_disposed) return;
        _disposed = true;
        Localization.OnLanguageChange -= RefreshLocalization;
        if (_slider != null)
        {
            _slider.onValueChanged.RemoveListener(OnScaleChanged);
            _navigation?.Remove(_slider);
        }
        if (_plugin != null)
        {
            _plugin.HudScale.SettingChanged -= SyncConfig;
            _plugin.PreviewScale(null);
        }
        // _active is cleared only if it still points at this instance, so a newer one is kept.
        if (_active == this) _active = null;
        if (_slider != null) Destroy(_slider.gameObject);
    }
}
