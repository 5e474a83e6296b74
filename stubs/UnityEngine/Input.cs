// Stand-in for the game engine's input system (the engine cannot be had here): one keyboard, one
// mouse and one gamepad whose buttons the host presses and releases through InputHost; the
// "this frame" flags and the mouse delta clear when the frame loop calls InputHost.EndFrame().
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>A button or key: held state plus the press seen during the current frame.</summary>
    public class ButtonControl
    {
        private bool pressed, pressedThisFrame;
        internal ButtonControl() { }
        public bool isPressed => pressed;
        public virtual bool wasPressedThisFrame => pressedThisFrame;
        internal void Press() { if (pressed) return; pressed = true; pressedThisFrame = true; }
        internal void Release() => pressed = false;
        internal void EndFrame() => pressedThisFrame = false;
        internal void Reset() { pressed = false; EndFrame(); }
    }

    public class KeyControl : ButtonControl { internal KeyControl() { } }

    /// <summary>Reflects every key of its keyboard: pressed this frame when any key went down this frame.</summary>
    public class AnyKeyControl : ButtonControl
    {
        private readonly Keyboard keyboard;
        internal AnyKeyControl(Keyboard keyboard) { this.keyboard = keyboard; }
        public override bool wasPressedThisFrame { get { foreach (KeyControl key in keyboard.allKeys) if (key.wasPressedThisFrame) return true; return false; } }
    }

    /// <summary>A two-axis value such as the mouse delta.</summary>
    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }

    public class Keyboard
    {
        // Key names as the engine's Key enum spells them (lower-cased for lookup).
        private const string KeyNames = "space enter a b c d e f g h i j k l m n o p q r s t u v w x y z " +
            "digit1 digit2 digit3 digit4 digit5 digit6 digit7 digit8 digit9 digit0 leftShift leftCtrl escape leftArrow rightArrow upArrow downArrow " +
            "f1 f2 f3 f4 f5 f6 f7 f8 f9 f10 f11 f12";
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string> { ["shift"] = "leftshift", ["ctrl"] = "leftctrl" };
        private readonly Dictionary<string, KeyControl> keys = new Dictionary<string, KeyControl>();
        private readonly List<KeyControl> all = new List<KeyControl>();

        public static Keyboard current { get; } = new Keyboard();

        private Keyboard()
        {
            foreach (string name in KeyNames.Split(' ')) { var key = new KeyControl(); keys[name.ToLowerInvariant()] = key; all.Add(key); }
            anyKey = new AnyKeyControl(this);
        }

        public IReadOnlyList<KeyControl> allKeys => all;
        public AnyKeyControl anyKey { get; }
        public KeyControl spaceKey => keys["space"];
        public KeyControl f2Key => keys["f2"];
        public KeyControl eKey => keys["e"];
        public KeyControl escapeKey => keys["escape"];
        public KeyControl wKey => keys["w"];
        public KeyControl aKey => keys["a"];
        public KeyControl sKey => keys["s"];
        public KeyControl dKey => keys["d"];
        public KeyControl leftShiftKey => keys["leftshift"];
        public KeyControl leftCtrlKey => keys["leftctrl"];

        /// <summary>The key for a lower-case name or alias ("1" is digit1), or null.</summary>
        internal KeyControl Find(string name)
        {
            if (Aliases.TryGetValue(name, out string real)) name = real;
            else if (name.Length == 1 && char.IsDigit(name[0])) name = "digit" + name;
            return keys.TryGetValue(name, out KeyControl key) ? key : null;
        }
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public Vector2Control delta { get; } = new Vector2Control();
    }

    public class Gamepad
    {
        public static Gamepad current { get; } = new Gamepad();
        public ButtonControl buttonSouth { get; } = new ButtonControl();
    }

    /// <summary>Stand-in only: the host's side of the devices (typed commands, tests, frame loop).</summary>
    public static class InputHost
    {
        /// <summary>Presses a control by name, case-insensitive: a keyboard key ("space", "f2", "e",
        /// "q", "enter", "leftShift"/"shift", "leftCtrl"/"ctrl", ...), "mouseLeft", "mouseRight" or
        /// "gamepadSouth". Returns false for an unknown name.</summary>
        public static bool Press(string control) { ButtonControl button = Find(control); button?.Press(); return button != null; }

        /// <summary>Releases a control by name (same names as Press); false for an unknown name.</summary>
        public static bool Release(string control) { ButtonControl button = Find(control); button?.Release(); return button != null; }

        /// <summary>Adds to this frame's mouse delta.</summary>
        public static void MoveMouse(Vector2 delta) => Mouse.current.delta.value += delta;

        /// <summary>Called by the frame loop at the end of every frame.</summary>
        public static void EndFrame()
        {
            foreach (ButtonControl button in Buttons()) button.EndFrame();
            Mouse.current.delta.value = Vector2.zero;
        }

        /// <summary>Releases everything and clears all flags and the mouse delta (a clean start).</summary>
        public static void ReleaseAll()
        {
            foreach (ButtonControl button in Buttons()) button.Reset();
            Mouse.current.delta.value = Vector2.zero;
        }

        private static IEnumerable<ButtonControl> Buttons()
        {
            foreach (KeyControl key in Keyboard.current.allKeys) yield return key;
            yield return Mouse.current.leftButton;
            yield return Mouse.current.rightButton;
            yield return Gamepad.current.buttonSouth;
        }

        private static ButtonControl Find(string control)
        {
            string name = control?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(name)) return null;
            switch (name)
            {
                case "mouseleft": return Mouse.current.leftButton;
                case "mouseright": return Mouse.current.rightButton;
                case "gamepadsouth": return Gamepad.current.buttonSouth;
                default: return Keyboard.current.Find(name);
            }
        }
    }
}
