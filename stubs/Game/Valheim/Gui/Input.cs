// Stand-in for the game's input and camera classes: ZInput (named buttons bound to keyboard keys, keys and the
// mouse wheel, all read from the start's keyboard table), ZCursor, GameCamera (wheel zoom, cursor capture) and
// PlayerController.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

public class ZInput
{
    public class ButtonDef
    {
        public InputAction ButtonAction;
    }

    public static ZInput instance = new ZInput();
    /// <summary>
    /// Only these five keyboard bindings exist here, so GetButtonDown gives false for any other
    /// name; the game defines many more buttons, with gamepad bindings too.
    /// </summary>
    public Dictionary<string, ButtonDef> m_buttons = new[] { ("Inventory", "tab"), ("Map", "m"), ("Chat", "enter"), ("Sit", "x"), ("ToggleWalk", "c") }
        .ToDictionary(b => b.Item1, b => new ButtonDef { ButtonAction = new InputAction(b.Item1, "<Keyboard>/" + b.Item2) });

    public static bool GetButtonDown(string name) =>
        instance.m_buttons.TryGetValue(name, out var button) && button.ButtonAction.controls.OfType<ButtonControl>().Any(c => c.wasPressedThisFrame);
    public static bool GetKey(KeyCode key) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }
    public static bool Visible { get; set; } = true;
    public static void Show() => Visible = true;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f, m_minDistance = 1f, m_maxDistance = 8f, m_freeFlySpeed = 5f;
    public bool m_freeFly;

    void Awake() => instance = this;

    void LateUpdate()
    {
        if (m_freeFly) UpdateFreeFly(Time.deltaTime); else UpdateCamera(Time.deltaTime);
        UpdateMouseCapture();
    }

    /// <summary>
    /// Only adjusts the zoom distance here; the game's camera also follows and orbits the player.
    /// </summary>
    void UpdateCamera(float dt)
    {
        if (Player.m_localPlayer == null || Chat.instance && Chat.instance.HasFocus() || Console.IsVisible() || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()) return;
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel(), m_minDistance, m_maxDistance);
    }

    void UpdateFreeFly(float dt)
    {
        if (!Console.IsVisible()) m_freeFlySpeed = Mathf.Clamp(m_freeFlySpeed * (1f + 0.1f * ZInput.GetMouseScrollWheel()), 1f, 20f);
    }

    public void UpdateMouseCapture()
    {
        var free = Player.m_localPlayer == null || InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible() || Minimap.IsOpen() || Chat.instance && Chat.instance.HasFocus();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        ZCursor.Visible = free;
    }
}

public class PlayerController : MonoBehaviour
{
    public bool TakeInput() => (!Chat.instance || !Chat.instance.HasFocus()) && !Menu.IsVisible() && !Console.IsVisible() && !TextInput.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen();
}
