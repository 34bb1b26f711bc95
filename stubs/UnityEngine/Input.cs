// Stand-in for the Unity engine's legacy Input and KeyCode (UnityEngine): keys held by the host; "down" on the frame after the press.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { Return = 13, Space = 32, KeypadEnter = 271, Mouse1 = 324 }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly Dictionary<KeyCode, int> downFrame = new Dictionary<KeyCode, int>();

        /// <summary>Host, between frames: presses or releases a key; a press counts as "down" during the next frame.</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (!down) { held.Remove(key); return; }
            if (held.Add(key)) downFrame[key] = Time.frameCount + 1;
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => downFrame.TryGetValue(key, out int f) && f == Time.frameCount;
        // Mouse buttons follow Mouse1 in order: 0 left, 1 right.
        public static bool GetMouseButtonDown(int button) => GetKeyDown((KeyCode)((int)KeyCode.Mouse1 - 1 + button));
    }
}
