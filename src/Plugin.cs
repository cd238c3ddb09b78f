/*
 * Drives a stats panel drawn over the game's own HUD. Awake creates the StatsRuntime and applies
 * the assembly's Harmony patches, then, unless headless, registers translations and binds the HUD
 * scale and position settings. Update ticks the runtime each frame. LateUpdate keeps one StatsHud
 * under the current game HUD root, rebuilds it when that root changes, and redraws it from the
 * runtime's current snapshot. Scale changes from the setting or from PreviewScale all go through
 * ApplyPresentation.
 */
using BepInEx;
using BepInEx.Configuration;
using AlroTec.Domain;
using AlroTec.Networking;
using AlroTec.UI;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace AlroTec;

/// <summary>
/// Every peer must run this mod, and versions must match down to the patch number.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("com.jotunn.jotunn", "2.30.2")]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
public class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.syrizo.bizarehud";
    public const string PluginName = "Score HUD for Melvotra";
    public const string PluginVersion = "1.0.1";

    private StatsRuntime? _runtime;
    private Snapshot? _lastSnapshot;
    /// <summary>
    /// Starts at -1 so the first LateUpdate sees a change for any non-negative elapsed time and
    /// draws once.
    /// </summary>
    private long _lastSecond = -1;
    internal static Plugin? Instance { get; private set; }
    internal ConfigEntry<float> HudScale => _hudScale!;
    private ConfigEntry<float>? _hudScale;
    private ConfigEntry<Vector2>? _hudPosition;
    private Harmony? _patches;
    private float? _scalePreview;
    private StatsHud? _hud;
    private Hud? _gameHud;
    private bool _headless;

    private void Awake()
    {
        Instance = this;
        _runtime = new StatsRuntime(Config, Logger);
        _patches = new Harmony(PluginGuid);
        _patches.PatchAll(typeof(Plugin).Assembly);
        _headless = GUIManager.IsHeadless();
        // Headless instances still run the runtime and patches, but they bind no HUD settings and
        // build no panel.
        if (_headless) return;
        HudLocalization.Register();
        _hudScale = Config.Bind("HUD", "Scale", 0.65f, new ConfigDescription("Scale the entire HUD relative to the game's UI scale.", new AcceptableValueRange<float>(0.5f, 2f)));
        _hudPosition = Config.Bind("HUD", "Position", new Vector2(-1f, -1f), "Normalized panel position from the top left (0–1). Negative values use the default position. Drag the header with inventory open to move it.");
        _hudScale.SettingChanged += OnPresentationChanged;
    }

    private void Start()
    {
        try
        {
            Compatibility.ArenaAdapter.Install(_patches!);
            Compatibility.ArenaAdapter.InstallTraders(_patches!);
        }
        catch (System.Exception exception)
        {
            Logger.LogError("Compatibility adapter could not be installed: " + exception);
        }
    }

    private void Update() => _runtime?.Tick();

    private void LateUpdate()
    {
        if (_headless) return;
        Hud hud = Hud.instance;
        // With no game HUD, any existing panel is destroyed; it is rebuilt once a HUD appears.
        if (hud == null || hud.m_rootObject == null)
        {
            RemoveHud();
            return;
        }
        if (_gameHud != hud || _hud == null)
        {
            RemoveHud();
            _gameHud = hud;
            _hud = StatsHud.Create(hud.m_rootObject.transform);
            // Drag results are written back into the config entry.
            _hud.InitializePosition(_hudPosition!.Value, position => _hudPosition.Value = position);
            ApplyPresentation();
        }
        _hud.SetVisible(Player.m_localPlayer != null && hud.IsVisible() && !hud.m_loadingScreen.gameObject.activeInHierarchy);
        long second = (long)(_runtime?.Elapsed.TotalSeconds ?? 0);
        // Redraws when the runtime exposes a different snapshot object or the elapsed whole second
        // changes. For example, 59.9 s to 60.1 s moves 59 to 60, so the clock advances once per
        // second.
        if (!ReferenceEquals(_lastSnapshot, _runtime?.Current) || _lastSecond != second) { _lastSnapshot = _runtime?.Current; _lastSecond = second; ApplyPresentation(); }
        _hud.UpdateLayout();
    }

    private void OnPresentationChanged(object? sender, System.EventArgs args) { ApplyPresentation(); }

    private void ApplyPresentation()
    {
        if (_hud == null) return;
        Snapshot? snapshot = _runtime?.Current;
        // Best score is BestUnits divided by ScorePolicy.UnitsPerPoint. The team block shows only
        // with at least two connected players.
        _hud.SetValues(snapshot == null ? HudDisplayValues.Empty : new HudDisplayValues(
            _runtime!.Elapsed, snapshot.Personal.Kills, snapshot.Personal.Gold, snapshot.Personal.Score, snapshot.BestUnits / ScorePolicy.UnitsPerPoint,
            snapshot.ConnectedPlayers >= 2, snapshot.Team.Kills, snapshot.Team.Gold, snapshot.Team.Score));
        // A pending preview scale takes precedence over the configured one.
        _hud.SetScale(_scalePreview ?? _hudScale!.Value);
    }

    internal void PreviewScale(float? scale) { _scalePreview = scale; ApplyPresentation(); }

    private void RemoveHud()
    {
        // Finishing first lets an unfinished drag save its position before the panel goes away.
        if (_hud != null) { _hud.FinishDrag(); Destroy(_hud.gameObject); }
        _hud = null; _gameHud = null;
    }

    private void OnDestroy()
    {
        _runtime?.Dispose();
        Compatibility.ArenaAdapter.Clear();
        UI.VanillaSettingsIntegration.Shutdown();
        _patches?.UnpatchSelf();
        Instance = null;
        if (!_headless && _hudScale != null) _hudScale.SettingChanged -= OnPresentationChanged;
        RemoveHud();
    }
}
