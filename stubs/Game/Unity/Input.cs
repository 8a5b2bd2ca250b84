// Stand-in for Unity's Time, Input, KeyCode, Application, Screen, CursorLockMode and Debug: time follows
// the start's fixed frame step, keys and the wheel come from the start's keyboard table (StandIn.Keys),
// and Debug.Log goes to BepInEx's log as Unity's log does.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => time;
        internal static void Step(float dt) { deltaTime = dt; time += dt; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => StandIn.Keys.Held(key);
        public static bool GetKeyDown(KeyCode key) => StandIn.Keys.Held(key);
        public static Vector2 mouseScrollDelta => new Vector2(0, StandIn.Keys.Wheel);
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Application
    {
        public static bool isFocused => true;
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Debug
    {
        static readonly BepInEx.Logging.ManualLogSource log = new BepInEx.Logging.ManualLogSource("Unity Log");
        public static void Log(object message) => log.LogInfo(message);
    }
}
