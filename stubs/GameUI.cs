// Stand-in for the game's screens and input: the HUD, inventory, settings with their graphics page,
// menu, console, map, text viewer, pointer input and localization.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public CanvasGroup m_loadingScreen;
    public bool m_userHidden;

    // The root is as big as the screen; the loading screen is hidden.
    private void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot", typeof(RectTransform));
        var root = (RectTransform)m_rootObject.transform;
        root.SetParent(transform, false);
        root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one; root.sizeDelta = Vector2.zero;
        var loading = new GameObject("LoadingScreen", typeof(RectTransform), typeof(CanvasGroup));
        loading.transform.SetParent(transform, false);
        loading.SetActive(false);
        m_loadingScreen = loading.GetComponent<CanvasGroup>();
    }
    public bool IsVisible() => !m_userHidden;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class UIGroupHandler { public bool IsActive { get; set; } }

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private ItemDrop.ItemData m_dragItem;
    public UIGroupHandler m_splitDialog = new();
    private bool m_visible;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Show() => m_visible = true;
    public void SetupDragItem(ItemDrop.ItemData item) => m_dragItem = item;
}

public class Settings : MonoBehaviour
{
    public static Settings instance;

    // Opening the settings builds the graphics page and initializes it.
    private void Awake()
    {
        instance = this;
        var page = new GameObject("Graphics");
        page.transform.SetParent(transform, false);
        page.AddComponent<Valheim.SettingsGui.GraphicsSettings>().Initialize();
    }
    public static Settings Open() => new GameObject("Settings", typeof(Settings)).GetComponent<Settings>();

    /// <summary>
    /// This stub applies and saves nothing and only destroys the object. The game applies the
    /// changed settings before it closes the screen.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyAndClose() => Destroy(gameObject);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBack() => Destroy(gameObject);

    private void OnDestroy() { if (instance == this) instance = null; }
}

namespace Valheim.SettingsGui
{
    public class GraphicsSettings : MonoBehaviour
    {
        private GameObject m_qualitySliderPrefab;
        private readonly List<Slider> m_dynamicQualitySliders = new();
        private RectTransform m_listRoot;
        private VerticalLayoutGroup m_verticalLayoutGroup;

        // A list with an inactive slider row (Label, Info/Value, Info/Warning) as the prefab.
        private void Awake()
        {
            var list = new GameObject("List", typeof(RectTransform), typeof(VerticalLayoutGroup));
            list.transform.SetParent(transform, false);
            m_listRoot = (RectTransform)list.transform;
            m_listRoot.sizeDelta = new Vector2(600f, 400f);
            m_verticalLayoutGroup = list.GetComponent<VerticalLayoutGroup>();
            m_verticalLayoutGroup.spacing = 4f;
            var row = new GameObject("QualitySlider", typeof(RectTransform), typeof(Slider));
            row.transform.SetParent(list.transform, false);
            ((RectTransform)row.transform).sizeDelta = new Vector2(600f, 40f);
            Child(row, "Label");
            Child(Child(row, "Info"), "Value");
            Child(row.transform.Find("Info").gameObject, "Warning");
            row.SetActive(false);
            m_qualitySliderPrefab = row;
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name, typeof(RectTransform), typeof(TMPro.TMP_Text));
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        // Adds the page's quality slider.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize()
        {
            GameObject row = Instantiate(m_qualitySliderPrefab, m_qualitySliderPrefab.transform.parent);
            row.SetActive(true);
            m_dynamicQualitySliders.Add(row.GetComponent<Slider>());
        }
    }
}

public static class Menu
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class Console
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class Minimap
{
    public static bool m_open;
    public static bool IsOpen() => m_open;
}

public class TextViewer
{
    public static TextViewer instance;
    public bool m_visible;
    public bool IsVisible() => m_visible;
}

// The host sets the pointer; a press or release is seen as down or up in the next frame.
public static class ZInput
{
    public static Vector2 pointerPosition;
    private static bool s_held;
    private static int s_changedFrame = -1;
    public static void SetMouseButton(bool held)
    {
        if (held == s_held) return;
        s_held = held;
        s_changedFrame = Time.frameCount + 1;
    }
    /// <summary>
    /// Only button 0 is modelled, so any other button reads as not pressed. The game reports each
    /// mouse button.
    /// </summary>
    public static bool GetMouseButton(int button) => button == 0 && s_held;
    public static bool GetMouseButtonDown(int button) => button == 0 && s_held && s_changedFrame == Time.frameCount;
    public static bool GetMouseButtonUp(int button) => button == 0 && !s_held && s_changedFrame == Time.frameCount;
}

public class Localization
{
    public static Localization instance { get; } = new();
    public static event Action OnLanguageChange;
    internal static readonly Dictionary<string, Dictionary<string, string>> s_words = new();
    private string m_language = "English";

    internal static void AddWords(string language, Dictionary<string, string> words)
    {
        if (!s_words.TryGetValue(language, out var table)) s_words[language] = table = new Dictionary<string, string>();
        foreach (var pair in words) table[pair.Key] = pair.Value;
    }

    public void SetLanguage(string language)
    {
        m_language = language;
        OnLanguageChange?.Invoke();
    }

    // Each "$token" becomes its word in the selected language, else in English, else "[token]".
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", match => Word(m_language, match.Groups[1].Value) ?? Word("English", match.Groups[1].Value) ?? "[" + match.Groups[1].Value + "]");
    private static string Word(string language, string key) => s_words.TryGetValue(language, out var table) && table.TryGetValue(key, out var word) ? word : null;
}
