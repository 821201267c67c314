// Stand-in for the Unity engine: keyboard and mouse input, fed by typed console lines (see README, "Console commands").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, LeftShift, RightShift, LeftControl, LeftAlt,
        UpArrow, DownArrow, LeftArrow, RightArrow,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Mouse0, Mouse1, Mouse2
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> downThisFrame = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> upThisFrame = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pressedOnce = new HashSet<KeyCode>();
        private static readonly List<Action> nextFrame = new List<Action>();
        private static float mouseX, mouseY, pendingMouseX, pendingMouseY;

        internal static void Reset()
        {
            held.Clear(); downThisFrame.Clear(); upThisFrame.Clear(); pressedOnce.Clear(); nextFrame.Clear();
            mouseX = mouseY = pendingMouseX = pendingMouseY = 0f;
        }

        /// <summary>Key goes down in the next frame and up in the frame after.</summary>
        public static void Press(KeyCode key) => nextFrame.Add(() => { Down(key); pressedOnce.Add(key); });
        /// <summary>Key goes down in the next frame and stays down until released.</summary>
        public static void Hold(KeyCode key) => nextFrame.Add(() => Down(key));
        public static void Release(KeyCode key) => nextFrame.Add(() => { if (held.Remove(key)) upThisFrame.Add(key); });
        /// <summary>Mouse movement (axis units) seen in the next frame.</summary>
        public static void MoveMouse(float dx, float dy) { pendingMouseX += dx; pendingMouseY += dy; }

        private static void Down(KeyCode key)
        {
            if (held.Add(key)) downThisFrame.Add(key);
        }

        internal static void BeginFrame()
        {
            downThisFrame.Clear();
            upThisFrame.Clear();
            foreach (var key in pressedOnce)
            {
                if (held.Remove(key)) upThisFrame.Add(key);
            }
            pressedOnce.Clear();
            var actions = nextFrame.ToList();
            nextFrame.Clear();
            foreach (var a in actions) a();
            mouseX = pendingMouseX;
            mouseY = pendingMouseY;
            pendingMouseX = pendingMouseY = 0f;
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => downThisFrame.Contains(key);
        public static bool GetKeyUp(KeyCode key) => upThisFrame.Contains(key);
        public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => downThisFrame.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => upThisFrame.Contains(KeyCode.Mouse0 + button);

        /// <summary>
        /// Only the names Jump, Fire1 and Fire2 are mapped here, and any other name gives false;
        /// Unity throws an ArgumentException for a button that is not set up in the Input Manager.
        /// </summary>
        public static bool GetButtonDown(string buttonName) => buttonName switch
        {
            "Jump" => GetKeyDown(KeyCode.Space),
            "Fire1" => GetMouseButtonDown(0),
            "Fire2" => GetMouseButtonDown(1),
            _ => false
        };

        /// <summary>
        /// Keyboard axes come back unsmoothed here, exactly as GetAxisRaw gives them, while Unity's
        /// GetAxis eases them toward the target using sensitivity and gravity.
        /// </summary>
        public static float GetAxis(string axisName) => axisName switch
        {
            "Mouse X" => mouseX,
            "Mouse Y" => mouseY,
            _ => GetAxisRaw(axisName)
        };

        public static float GetAxisRaw(string axisName) => axisName switch
        {
            "Horizontal" => (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1f : 0f) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1f : 0f),
            "Vertical" => (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1f : 0f) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1f : 0f),
            "Mouse X" => mouseX,
            "Mouse Y" => mouseY,
            _ => 0f
        };

        public static bool TryParseKey(string name, out KeyCode key)
        {
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Alpha" + name;
            if (string.Equals(name, "Enter", StringComparison.OrdinalIgnoreCase)) name = "Return";
            return Enum.TryParse(name, true, out key);
        }
    }
}
