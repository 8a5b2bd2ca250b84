// Stand-in for Unity's Input System (Keyboard, Key, KeyControl, InputAction): a US layout keyboard
// whose keys read the start's keyboard table (StandIn.Keys); an action binds keys by path, e.g. "<Keyboard>/x".
using System;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0, Space = 1, Enter = 2, Tab = 3,
        A = 15, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftShift = 51, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape = 60
    }

    public class InputControl
    {
        public string displayName { get; protected set; }
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        readonly KeyControl[] keys = Enum.GetValues(typeof(Key)).Cast<Key>().Where(k => k != Key.None).Select(k => new KeyControl(k)).ToArray();
        public KeyControl this[Key key] => keys.First(k => k.keyCode == key);
        public KeyControl FindKeyOnCurrentKeyboardLayout(string displayName) =>
            keys.FirstOrDefault(k => string.Equals(k.displayName, displayName, StringComparison.OrdinalIgnoreCase));
    }

    public class InputAction
    {
        public InputAction(string name = null, string binding = null)
        {
            // Only the last path segment is parsed, as a Key name; the device part is ignored.
            var path = binding?.Split('/').Last();
            controls = path != null && Enum.TryParse(path, true, out Key key) ? new InputControl[] { Keyboard.current[key] } : new InputControl[0];
        }
        public InputControl[] controls { get; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        internal KeyCode code;
        public bool isPressed => StandIn.Keys.Held(code);
        /// <summary>
        /// This is true on every frame the key is held, whereas the Input System gives true only on
        /// the frame the press began.
        /// </summary>
        public bool wasPressedThisFrame => StandIn.Keys.Held(code);
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key)
        {
            keyCode = key;
            displayName = key.ToString();
            code = key == Key.LeftCtrl ? KeyCode.LeftControl : key == Key.RightCtrl ? KeyCode.RightControl : key == Key.Enter ? KeyCode.Return
                : (KeyCode)Enum.Parse(typeof(KeyCode), key.ToString());
        }
        public Key keyCode { get; }
    }
}
