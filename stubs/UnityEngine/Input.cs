// Stand-in for the Unity engine: the Input System (Keyboard, Mouse, controls, settings), driven by UnityStandIn.InputState.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal bool pressed, down, up, tap;
        public string name { get; }
        internal ButtonControl(string name) { this.name = name; }
        public bool isPressed => pressed;
        public bool wasPressedThisFrame => down;
        internal void Press(bool tapOnly) { if (!pressed) { down = true; tap = tapOnly; } else if (!tapOnly) tap = false; pressed = true; }
        internal void Release() { if (pressed) up = true; pressed = tap = false; }
        internal void EndFrame() { down = up = false; if (tap) Release(); }
        public override string ToString() => name;
    }

    public class KeyControl : ButtonControl { internal KeyControl(string name) : base(name) { } }

    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem
{
    public class InputSettings
    {
        public enum ScrollDeltaBehavior { UniformAcrossAllPlatforms, KeepPlatformSpecificInputRange }
        public ScrollDeltaBehavior scrollDeltaBehavior { get; set; } = ScrollDeltaBehavior.UniformAcrossAllPlatforms;
    }

    public static class InputSystem
    {
        public static InputSettings settings { get; set; } = new();
    }

    public class Keyboard
    {
        /// <summary>
        /// Always returns the same keyboard and is never null, whereas Unity's Keyboard.current is
        /// null when no keyboard is connected.
        /// </summary>
        public static Keyboard current { get; } = new();
        internal readonly Dictionary<string, KeyControl> keys = new();
        Keyboard()
        {
            var names = new List<string> { "space", "enter", "tab", "escape", "backspace", "leftShift", "rightShift", "leftCtrl", "rightCtrl", "leftAlt", "rightAlt",
                "upArrow", "downArrow", "leftArrow", "rightArrow" };
            for (char c = 'a'; c <= 'z'; c++) names.Add(c.ToString());
            for (int i = 0; i <= 9; i++) names.Add("digit" + i);
            for (int i = 1; i <= 12; i++) names.Add("f" + i);
            foreach (var n in names) keys[n] = new KeyControl(n);
        }
        KeyControl K(string n) => keys[n];
        public KeyControl aKey => K("a"); public KeyControl cKey => K("c"); public KeyControl dKey => K("d");
        public KeyControl eKey => K("e"); public KeyControl fKey => K("f"); public KeyControl gKey => K("g");
        public KeyControl jKey => K("j");
        public KeyControl nKey => K("n"); public KeyControl pKey => K("p");
        public KeyControl qKey => K("q"); public KeyControl sKey => K("s"); public KeyControl tKey => K("t");
        public KeyControl vKey => K("v"); public KeyControl wKey => K("w");
        public KeyControl zKey => K("z");
        public KeyControl f2Key => K("f2"); public KeyControl f3Key => K("f3"); public KeyControl f4Key => K("f4");
        public KeyControl f11Key => K("f11");
        public KeyControl spaceKey => K("space");
        public KeyControl leftShiftKey => K("leftShift");
        public KeyControl leftCtrlKey => K("leftCtrl");
    }

    public class Mouse
    {
        /// <summary>
        /// Always returns the same mouse and is never null, whereas Unity's Mouse.current is null
        /// when no mouse is connected.
        /// </summary>
        public static Mouse current { get; } = new();
        Mouse() { }
        public ButtonControl leftButton { get; } = new("leftButton");
        public ButtonControl rightButton { get; } = new("rightButton");
        public ButtonControl middleButton { get; } = new("middleButton");
        public Vector2Control delta { get; } = new();
        public Vector2Control scroll { get; } = new();
        /// <summary>
        /// Starts at the fixed point (960, 540) and moves only through InputState.MoveMouse,
        /// whereas in Unity it follows the system pointer.
        /// </summary>
        public Vector2Control position { get; } = new() { value = new Vector2(960, 540) };
    }
}

namespace UnityStandIn
{
    using UnityEngine;
    using UnityEngine.InputSystem;

    // Host side of the input: the player's typed commands set the keyboard and mouse states here.
    public static class InputState
    {
        static readonly object gate = new();

        // Key names are the Keyboard property names without "Key": "space", "t", "f2", "leftShift", "digit1" …
        static KeyControl Key(string name)
        {
            if (name != null && Keyboard.current.keys.TryGetValue(name, out var k)) return k;
            foreach (var p in Keyboard.current.keys) if (string.Equals(p.Key, name, System.StringComparison.OrdinalIgnoreCase)) return p.Value;
            throw new System.ArgumentException("unknown key: " + name);
        }

        static ButtonControl Button(string name) => name?.ToLowerInvariant() switch
        {
            "left" => Mouse.current.leftButton, "right" => Mouse.current.rightButton, "middle" => Mouse.current.middleButton,
            _ => throw new System.ArgumentException("unknown mouse button: " + name)
        };

        /// Pressed for the next frame only (wasPressedThisFrame then, released after it).
        public static void Press(string key) { lock (gate) Key(key).Press(true); }
        public static void Hold(string key) { lock (gate) Key(key).Press(false); }
        public static void Release(string key) { lock (gate) Key(key).Release(); }
        public static void MouseButton(string button, bool down) { lock (gate) { var b = Button(button); if (down) b.Press(false); else b.Release(); } }
        public static void ClickMouse(string button) { lock (gate) Button(button).Press(true); }
        public static void MoveMouse(float dx, float dy)
        {
            lock (gate)
            {
                var m = Mouse.current; m.delta.value += new Vector2(dx, dy);
                m.position.value = new Vector2(Mathf.Clamp(m.position.value.x + dx, 0, Screen.width), Mathf.Clamp(m.position.value.y + dy, 0, Screen.height));
            }
        }
        public static void Scroll(float y) { lock (gate) Mouse.current.scroll.value += new Vector2(0, y); }

        /// Called by the frame loop after each frame: clears the one-frame states.
        public static void EndFrame()
        {
            lock (gate)
            {
                foreach (var k in Keyboard.current.keys.Values) k.EndFrame();
                var m = Mouse.current;
                m.leftButton.EndFrame(); m.rightButton.EndFrame(); m.middleButton.EndFrame();
                m.delta.value = Vector2.zero; m.scroll.value = Vector2.zero;
            }
        }

        /// For tests: everything released.
        public static void Reset()
        {
            lock (gate)
            {
                foreach (var k in Keyboard.current.keys.Values) { k.pressed = k.down = k.up = k.tap = false; }
                var m = Mouse.current;
                foreach (var b in new[] { m.leftButton, m.rightButton, m.middleButton }) b.pressed = b.down = b.up = b.tap = false;
                m.delta.value = m.scroll.value = Vector2.zero;
            }
        }
    }
}
