/*
 * Builds and runs a movable stats panel: its own Canvas, a translucent background, ten text rows
 * and a drag header under a given parent. The plugin calls Create and InitializePosition, then
 * SetValues, SetScale and SetVisible as data change, and UpdateLayout every frame. UpdateLayout
 * turns the stored normalized position into a clamped anchored position, switches edit mode while
 * dragging is allowed and polls the drag handle. MoveTo converts a dragged position back to
 * normalized form, and SavePosition passes it to the stored callback. Language changes redraw with
 * the last values.
 */
using UnityEngine;
using UnityEngine.UI;

namespace AlroTec.UI;

/// <summary>
/// Immutable values for one redraw. Empty is all zeros with ShowTeam false, which hides the team
/// block.
/// </summary>
public readonly struct HudDisplayValues
{
    public static HudDisplayValues Empty => default;
    public System.TimeSpan Time { get; }
    public long Kills { get; }
    public long GoldEarned { get; }
    public long Score { get; }
    public long BestScore { get; }
    public bool ShowTeam { get; }
    public long TeamKills { get; }
    public long TeamGold { get; }
    public long TeamScore { get; }

    public HudDisplayValues(System.TimeSpan time, long kills, long goldEarned, long score, long bestScore, bool showTeam = false, long teamKills = 0, long teamGold = 0, long teamScore = 0)
    {
        Time = time; Kills = kills; GoldEarned = goldEarned; Score = score; BestScore = bestScore;
        ShowTeam = showTeam; TeamKills = teamKills; TeamGold = teamGold; TeamScore = teamScore;
    }
}

public sealed class StatsHud : MonoBehaviour
{
    /// <summary>
    /// HandleHeight is the drag header's height above the panel; the paddings surround the text
    /// rows.
    /// </summary>
    private const float HandleHeight = 24f, HorizontalPadding = 12f, VerticalPadding = 8f;
    private HudDisplayValues _values;
    private Text? _dragLabel;
    private Text? _time, _kills, _goldEarned, _score, _bestScore, _personal, _teamTitle, _teamKills, _teamGold, _teamScore;
    private RectTransform? _rect;
    /// <summary>
    /// Normalized position, with x measured from the left and y from the top. Any negative
    /// component selects the default offset (16,-200).
    /// </summary>
    private Vector2 _position = new Vector2(-1f, -1f);
    private HudDragHandle? _handle;
    private RectTransform? _dragHeader;
    private Canvas? _canvas;
    private Image? _background;
    /// <summary>
    /// The edit-mode flag is cached so the canvas, background and header are switched only when it
    /// changes.
    /// </summary>
    private bool _editable;
    private System.Action<Vector2>? _savePosition;

    public static StatsHud Create(Transform parent)
    {
        GameObject root = new GameObject("AlroTec", typeof(RectTransform), typeof(CanvasGroup), typeof(Canvas), typeof(GraphicRaycaster), typeof(CanvasRenderer), typeof(Image));
        root.transform.SetParent(parent, false);
        root.layer = 5; // UI layer for overlay cameras
        Image background = root.GetComponent<Image>();
        background.color = new Color32(36, 36, 36, 180);
        // The background catches pointer events only in edit mode, which UpdateLayout sets.
        background.raycastTarget = false;
        CanvasGroup group = root.GetComponent<CanvasGroup>();
        group.interactable = true;
        group.blocksRaycasts = true;
        // Ignores canvas groups higher up, so the parent HUD's alpha and interactability don't
        // apply to the panel.
        group.ignoreParentGroups = true;
        Canvas canvas = root.GetComponent<Canvas>();
        canvas.overrideSorting = false;
        // This order applies only while UpdateLayout turns overrideSorting on in edit mode.
        canvas.sortingOrder = 2001;
        StatsHud hud = root.AddComponent<StatsHud>();
        hud._rect = root.GetComponent<RectTransform>();
        hud._canvas = canvas; hud._background = background;
        // Top-left anchor and pivot make anchoredPosition the offset of the panel's top-left
        // corner from the parent's top-left, with y negative downward.
        hud._rect.anchorMax = hud._rect.anchorMin = new Vector2(0f, 1f);
        hud._rect.pivot = new Vector2(0f, 1f);
        hud._rect.anchoredPosition = new Vector2(16f, -200f);
        hud._rect.sizeDelta = new Vector2(640f, 204f);
        hud._handle = root.AddComponent<HudDragHandle>();
        hud._handle.Initialize(hud);
        Font font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        // Personal rows get their final tops in SetValues. Team rows start at 222, just below the
        // shifted personal block (156 + 34 + 32).
        hud._time = hud.CreateRow("Time", font, 24, Color.white, 0f, 34f);
        hud._kills = hud.CreateRow("Kills", font, 36, Color.red, 34f, 40f);
        hud._goldEarned = hud.CreateRow("GoldEarned", font, 36, new Color32(255, 215, 0, 255), 74f, 42f);
        hud._score = hud.CreateRow("Score", font, 36, new Color32(255, 165, 0, 255), 116f, 40f);
        hud._bestScore = hud.CreateRow("BestScore", font, 24, new Color32(255, 165, 0, 255), 156f, 32f);
        hud._personal = hud.CreateRow("Personal", font, 24, Color.white, 0f, 34f);
        hud._teamTitle = hud.CreateRow("TeamTitle", font, 24, Color.white, 222f, 34f);
        hud._teamKills = hud.CreateRow("TeamKills", font, 36, Color.red, 256f, 40f);
        hud._teamGold = hud.CreateRow("TeamGold", font, 36, new Color32(255, 215, 0, 255), 296f, 42f);
        hud._teamScore = hud.CreateRow("TeamScore", font, 36, new Color32(255, 165, 0, 255), 338f, 40f);
        hud.CreateHandle(font);
        Localization.OnLanguageChange += hud.RefreshLocalization;
        return hud;
    }

    public void SetValues(HudDisplayValues values)
    {
        _values = values;
        SetText(_personal, HudLocalization.Text("personal")); SetText(_teamTitle, HudLocalization.Text("team")); SetText(_dragLabel, HudLocalization.Text("drag"));
        // Whole hours are taken from ticks rather than Hours, so a 25 h 3 min 7 s run shows
        // 25:03:07 instead of 01:03:07.
        long hours = values.Time.Ticks / System.TimeSpan.TicksPerHour;
        SetText(_time, string.Format(System.Globalization.CultureInfo.InvariantCulture, HudLocalization.Text("time") + ": {0:00}:{1:00}:{2:00}", hours, values.Time.Minutes, values.Time.Seconds));
        SetText(_kills, HudLocalization.Text("kills") + ": " + values.Kills.ToString(System.Globalization.CultureInfo.InvariantCulture));
        SetText(_goldEarned, HudLocalization.Text("gold") + ": " + values.GoldEarned.ToString(System.Globalization.CultureInfo.InvariantCulture));
        SetText(_score, HudLocalization.Text("score") + ": " + values.Score.ToString(System.Globalization.CultureInfo.InvariantCulture));
        SetText(_bestScore, HudLocalization.Text("best") + ": " + values.BestScore.ToString(System.Globalization.CultureInfo.InvariantCulture));
        SetText(_teamKills, HudLocalization.Text("kills") + ": " + values.TeamKills.ToString(System.Globalization.CultureInfo.InvariantCulture));
        SetText(_teamGold, HudLocalization.Text("gold") + ": " + values.TeamGold.ToString(System.Globalization.CultureInfo.InvariantCulture));
        SetText(_teamScore, HudLocalization.Text("score") + ": " + values.TeamScore.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // A solo player sees no Personal or Team headings and no team rows.
        foreach (Text teamLabel in new[] { _personal!, _teamTitle!, _teamKills!, _teamGold!, _teamScore! }) teamLabel.gameObject.SetActive(values.ShowTeam);
        Text[] personalLabels = new[] { _time!, _kills!, _goldEarned!, _score!, _bestScore! };
        float[] personalTops = new[] { 0f, 34f, 74f, 116f, 156f };
        // With the team block, the personal rows drop 34 under the Personal heading: the Kills top
        // goes from -8 - 34 = -42 to -76.
        for (int i = 0; i < personalLabels.Length; i++) personalLabels[i].rectTransform.anchoredPosition = new Vector2(HorizontalPadding, -VerticalPadding - personalTops[i] - (values.ShowTeam ? 34f : 0f));
        // Heights are the last row's bottom, 338 + 40 = 378 or 156 + 32 = 188, plus padding above
        // and below, giving 394 or 204.
        _rect!.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, (values.ShowTeam ? 378f : 188f) + VerticalPadding * 2f);
        float width = Mathf.Max(_time!.preferredWidth, _kills!.preferredWidth, _goldEarned!.preferredWidth, _score!.preferredWidth, _bestScore!.preferredWidth);
        if (values.ShowTeam) width = Mathf.Max(width, _personal!.preferredWidth, _teamTitle!.preferredWidth, _teamKills!.preferredWidth, _teamGold!.preferredWidth, _teamScore!.preferredWidth);
        width = Mathf.Max(width, _dragLabel!.preferredWidth);
        // Width fits the widest visible row or the drag label, at least 280, plus 24 padding. A
        // widest row of 300 gives 324; one of 200 gives 304.
        _rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Max(280f, width) + HorizontalPadding * 2f);
    }

    private void RefreshLocalization() => SetValues(_values);
    private void OnDestroy() => Localization.OnLanguageChange -= RefreshLocalization;

    public void SetScale(float scale)
    {
        // Uses the same 0.5–2 range as the scale setting, and also applies it to preview values.
        transform.localScale = Vector3.one * Mathf.Clamp(scale, 0.5f, 2f);
    }

    /// <summary>
    /// Only stores the values; the position takes effect on the next UpdateLayout.
    /// </summary>
    public void InitializePosition(Vector2 position, System.Action<Vector2>? savePosition)
    {
        _position = position;
        _savePosition = savePosition;
    }

    private RectTransform ParentRect => (RectTransform)_rect!.parent;
    internal Vector2 PanelPosition => _rect!.anchoredPosition;
    /// <summary>
    /// Returns null for an overlay root canvas, as RectTransformUtility expects; otherwise returns
    /// the canvas camera.
    /// </summary>
    internal Camera? EventCamera
    {
        get
        {
            Canvas canvas = _canvas!.rootCanvas;
            return canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        }
    }
    /// <summary>
    /// The header sits outside the panel rectangle, so both are tested.
    /// </summary>
    internal bool ContainsDragPoint(Vector2 point) => RectTransformUtility.RectangleContainsScreenPoint(_rect, point, EventCamera)
        || RectTransformUtility.RectangleContainsScreenPoint(_dragHeader, point, EventCamera);

    internal bool PointerToParent(Vector2 screen, Camera? camera, out Vector2 point)
    {
        bool converted = RectTransformUtility.ScreenPointToLocalPointInRectangle(ParentRect, screen, camera, out point);
        // Moves the origin from the parent's pivot to its top-left corner. This matches the
        // panel's anchor, so the result can be used directly as anchoredPosition.
        point -= new Vector2(ParentRect.rect.xMin, ParentRect.rect.yMax);
        return converted;
    }

    /// <summary>
    /// Computes bounds for the panel's top-left corner in anchored space. x runs from the screen's
    /// left edge to its right edge minus the scaled width. y runs from the bottom plus the scaled
    /// height up to the top minus the header, so the header stays on screen.
    /// </summary>
    private void GetPositionBounds(out Vector2 minimum, out Vector2 maximum)
    {
        Camera? camera = EventCamera;
        PointerToParent(Vector2.zero, camera, out Vector2 bottomLeft);
        PointerToParent(new Vector2(Screen.width, Screen.height), camera, out Vector2 topRight);
        float scale = transform.localScale.x;
        minimum = new Vector2(bottomLeft.x, bottomLeft.y + _rect!.rect.height * scale);
        maximum = new Vector2(topRight.x - _rect.rect.width * scale, topRight.y - HandleHeight * scale);
        // If the scaled panel is wider or taller than the screen, the range collapses and the
        // panel is pinned to the left and top edges.
        maximum.x = Mathf.Max(minimum.x, maximum.x);
        minimum.y = Mathf.Min(minimum.y, maximum.y);
    }

    public void UpdateLayout()
    {
        if (_handle == null) return;
        // Edit mode holds while the panel is active and dragging is allowed.
        bool editable = gameObject.activeInHierarchy && HudDragHandle.CanDrag;
        if (editable != _editable)
        {
            _editable = editable;
            _canvas!.overrideSorting = editable;
            _background!.raycastTarget = editable;
            _dragHeader!.gameObject.SetActive(editable);
        }
        // Outside edit mode, any drag in progress is ended.
        if (!editable) _handle.Finish();
        GetPositionBounds(out Vector2 minimum, out Vector2 maximum);
        // For x, 0 maps to the left bound and 1 to the right. For y, 0 maps to the top (maximum.y)
        // and 1 to the bottom. With x bounds 0..1000, an x of 0.25 gives 250.
        Vector2 target = _position.x < 0f || _position.y < 0f
            ? new Vector2(16f, -200f)
            : new Vector2(Mathf.Lerp(minimum.x, maximum.x, _position.x), Mathf.Lerp(maximum.y, minimum.y, _position.y));
        // Clamping also covers the fixed default offset on small screens.
        Vector2 clamped = new Vector2(Mathf.Clamp(target.x, minimum.x, maximum.x), Mathf.Clamp(target.y, minimum.y, maximum.y));
        if (_rect!.anchoredPosition != clamped) _rect.anchoredPosition = clamped;
        if (editable) _handle.UpdatePointer();
    }

    internal void MoveTo(Vector2 position)
    {
        GetPositionBounds(out Vector2 minimum, out Vector2 maximum);
        _rect!.anchoredPosition = new Vector2(Mathf.Clamp(position.x, minimum.x, maximum.x), Mathf.Clamp(position.y, minimum.y, maximum.y));
        // Stored as fractions of the allowed range, so the panel keeps its relative place when
        // resolution or scale changes. A collapsed range gives 0.
        _position = new Vector2(
            Mathf.InverseLerp(minimum.x, maximum.x, _rect.anchoredPosition.x),
            Mathf.InverseLerp(maximum.y, minimum.y, _rect.anchoredPosition.y));
    }

    /// <summary>
    /// Does nothing when no callback was given.
    /// </summary>
    internal void SavePosition() => _savePosition?.Invoke(_position);

    public void FinishDrag() => _handle!.Finish();

    private void CreateHandle(Font font)
    {
        GameObject header = new GameObject("DragHeader", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        header.transform.SetParent(transform, false);
        header.layer = 5;
        RectTransform headerRect = header.GetComponent<RectTransform>();
        _dragHeader = headerRect;
        headerRect.anchorMin = new Vector2(0f, 1f);
        headerRect.anchorMax = Vector2.one;
        // A bottom-left pivot on a full-width top anchor puts the 24-unit header just above the
        // panel.
        headerRect.pivot = new Vector2(0f, 0f);
        headerRect.sizeDelta = new Vector2(0f, HandleHeight);
        header.GetComponent<Image>().color = new Color32(36, 36, 36, 220);
        GameObject label = new GameObject("Label", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
        label.transform.SetParent(header.transform, false);
        label.layer = 5;
        RectTransform labelRect = label.GetComponent<RectTransform>();
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.sizeDelta = Vector2.zero;
        Text text = label.GetComponent<Text>();
        text.font = font;
        text.fontSize = 16;
        text.alignment = TextAnchor.MiddleCenter;
        text.color = Color.white;
        _dragLabel = text;
        text.text = HudLocalization.Text("drag");
        text.raycastTarget = false;
        // Hidden until UpdateLayout enters edit mode.
        header.SetActive(false);
    }

    public void SetVisible(bool visible)
    {
        // Deactivating also disables the drag handle, whose OnDisable ends any drag.
        if (gameObject.activeSelf != visible) gameObject.SetActive(visible);
    }

    private Text CreateRow(string name, Font font, int size, Color color, float top, float height)
    {
        GameObject row = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
        row.transform.SetParent(transform, false);
        row.layer = 5; // UI layer for overlay cameras
        RectTransform rect = row.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(0f, 1f); rect.anchorMax = Vector2.one; rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(HorizontalPadding, -top - VerticalPadding);
        rect.sizeDelta = new Vector2(-HorizontalPadding * 2f, height);
        Text text = row.GetComponent<Text>();
        text.font = font; text.fontSize = size; text.fontStyle = FontStyle.Normal; text.color = color; text.alignment = TextAnchor.UpperLeft;
        // Overflow keeps preferredWidth equal to the full text width that SetValues sizes to. Rows
        // ignore raycasts, so only the background and header receive drags.
        text.supportRichText = false; text.resizeTextForBestFit = false; text.horizontalOverflow = HorizontalWrapMode.Overflow; text.verticalOverflow = VerticalWrapMode.Overflow; text.raycastTarget = false;
        return text;
    }

    private static void SetText(Text label, string value) { if (label.text != value) label.text = value; }
}
