// Stand-in for the game's screens beside the inventory: Hud (guardian power icon and name at the lower left),
// MessageHud (keeps the messages shown for the start to print), Minimap (small map at the top right, M for the
// large one), Menu (Escape), Console (F5), TextInput and Chat (Return focuses it); Hud.CreateGui builds them all.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public Image m_gpIcon;
    public TMP_Text m_gpName;

    internal static RectTransform Part(Transform parent, string name, Vector2 anchor, Vector2 position, Vector2 size, params Type[] types)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = rect.pivot = anchor;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        foreach (var type in types) go.AddComponent(type);
        return rect;
    }

    internal static void CreateGui()
    {
        var canvas = new GameObject("GUI", typeof(RectTransform), typeof(Canvas)).transform;
        foreach (var type in new[] { typeof(Hud), typeof(MessageHud), typeof(Minimap), typeof(InventoryGui), typeof(Menu), typeof(Console), typeof(Chat) })
        {
            var go = new GameObject(type.Name);
            go.transform.SetParent(canvas, false);
            go.AddComponent(type);
        }
        new GameObject("GameCamera", typeof(GameCamera));
    }

    void Awake()
    {
        instance = this;
        m_gpIcon = Part(transform, "GuardianPower", Vector2.zero, new Vector2(40, 40), new Vector2(64, 64), typeof(Image)).GetComponent<Image>();
        m_gpName = Part(m_gpIcon.transform, "Name", new Vector2(.5f, 1), new Vector2(0, 24), new Vector2(160, 20), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
    }

    void Update()
    {
        var power = Player.m_localPlayer == null ? "" : Player.m_localPlayer.GetGuardianPowerName();
        m_gpIcon.gameObject.SetActive(power != "");
        m_gpName.text = power;
    }

    /// <summary>
    /// Always false here; in the game it reports whether the radial menu is open.
    /// </summary>
    public static bool InRadial() => false;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    internal readonly List<string> m_messages = new List<string>();

    void Awake() => instance = this;

    /// <summary>
    /// Only records the localized line, with " x" and the amount when above one; the game displays
    /// the message on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_messages.Add(type + ": " + Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : ""));
    }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public static Minimap instance;
    public GameObject m_smallRoot, m_largeRoot;
    public MapMode m_mode;

    void Awake()
    {
        instance = this;
        m_smallRoot = Hud.Part(transform, "small", Vector2.one, new Vector2(-16, -16), new Vector2(256, 256), typeof(Image)).gameObject;
        m_largeRoot = Hud.Part(transform, "large", new Vector2(.5f, .5f), Vector2.zero, new Vector2(1600, 900), typeof(Image)).gameObject;
        SetMapMode(MapMode.Small);
    }

    void Update()
    {
        if (Player.m_localPlayer == null || InventoryGui.IsVisible() || Menu.IsVisible()) return;
        if (ZInput.GetButtonDown("Map") || m_mode == MapMode.Large && ZInput.GetKeyDown(KeyCode.Escape))
            SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
    }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
    }

    public static bool IsOpen() => instance && instance.m_mode == MapMode.Large;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    GameObject m_root;

    void Awake()
    {
        instance = this;
        m_root = Hud.Part(transform, "Menu", new Vector2(.5f, .5f), Vector2.zero, new Vector2(400, 500), typeof(Image)).gameObject;
        m_root.SetActive(false);
    }

    public static bool IsVisible() => instance && instance.m_root.activeSelf;

    void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape)) return;
        if (m_root.activeSelf) m_root.SetActive(false);
        else if (!InventoryGui.IsVisible() && !Minimap.IsOpen() && !Console.IsVisible() && !TextInput.IsVisible() && (!Chat.instance || !Chat.instance.HasFocus())) m_root.SetActive(true);
    }
}

public class Console : MonoBehaviour
{
    public static Console instance;
    bool m_visible;

    void Awake() => instance = this;
    void Update() { if (ZInput.GetKeyDown(KeyCode.F5)) m_visible = !m_visible; }
    public static bool IsVisible() => instance && instance.m_visible;
}

public static class TextInput
{
    /// <summary>
    /// Always false here; the game's TextInput reports whether its text entry dialog is open.
    /// </summary>
    public static bool IsVisible() => false;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    bool m_focus;

    void Awake() => instance = this;

    void Update()
    {
        if (m_focus ? ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.Escape) : ZInput.GetButtonDown("Chat") && !InventoryGui.IsVisible() && !Menu.IsVisible()) m_focus = !m_focus;
    }

    public bool HasFocus() => m_focus;
}
