// Stand-in for Unity's Input System package (UnityEngine.InputSystem): devices whose state the host sets through InputHost.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus,
        NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public abstract class InputDevice { }

    public class Keyboard : InputDevice
    {
        internal readonly KeyControl[] keys = new KeyControl[(int)Key.F12 + 1];
        internal readonly ButtonControl ctrl = new ButtonControl(), shift = new ButtonControl();
        /// <summary>
        /// Never null here, since the host keeps a keyboard; Unity returns null when no keyboard is
        /// connected, and Mouse.current behaves the same way.
        /// </summary>
        public static Keyboard current => InputHost.keyboard;
        internal Keyboard() { for (int i = 0; i < keys.Length; i++) keys[i] = new KeyControl(); }
        public KeyControl this[Key key] => keys[(int)key];
        public ButtonControl ctrlKey => ctrl;
        public ButtonControl shiftKey => shift;
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftMetaKey => this[Key.LeftMeta];
        public KeyControl rightMetaKey => this[Key.RightMeta];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl qKey => this[Key.Q];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl yKey => this[Key.Y];
        public KeyControl zKey => this[Key.Z];
    }

    public class Pointer : InputDevice
    {
        internal readonly Vector2Control pos = new Vector2Control(), del = new Vector2Control();
        /// <summary>
        /// Always the host mouse in this stub, even while a touchscreen is in use; Unity returns
        /// the pointer that was added or used last.
        /// </summary>
        public static Pointer current => InputHost.mouse;
        public Vector2Control position => pos;
        public Vector2Control delta => del;
        public virtual ButtonControl press { get; } = new ButtonControl();
    }

    public class Mouse : Pointer
    {
        internal readonly ButtonControl[] buttons = { new ButtonControl(), new ButtonControl(), new ButtonControl() };
        internal readonly Vector2Control scr = new Vector2Control();
        public static new Mouse current => InputHost.mouse;
        public ButtonControl leftButton => buttons[0];
        public ButtonControl rightButton => buttons[1];
        public ButtonControl middleButton => buttons[2];
        public override ButtonControl press => buttons[0];
        public Vector2Control scroll => scr;
    }

    public class Pen : Pointer
    {
        /// <summary>
        /// Always null in this stub, so no pen can ever be current, whereas Unity gives the last
        /// used pen.
        /// </summary>
        public static new Pen current => null;
        public ButtonControl tip => press;
    }

    public class Touchscreen : Pointer
    {
        internal readonly TouchControl[] slots = new TouchControl[10];
        public static new Touchscreen current => InputHost.touchscreen;
        internal Touchscreen() { for (int i = 0; i < slots.Length; i++) slots[i] = new TouchControl(); }
        public IReadOnlyList<TouchControl> touches => slots;
    }

    // Host side: sets device state between frames; per-frame flags (pressed/released this frame, delta, scroll)
    // collect changes since the last frame and are latched at PlayerLoopHost.FrameStarted.
    public static class InputHost
    {
        internal static Keyboard keyboard = new Keyboard();
        internal static Mouse mouse = new Mouse();
        internal static Touchscreen touchscreen;
        static Vector2 mouseDelta, scrollDelta;

        static InputHost() { PlayerLoopHost.FrameStarted += Latch; PlayerLoopHost.Resetting += Reset; }

        public static void SetKey(Key key, bool pressed)
        {
            var k = keyboard.keys;
            k[(int)key].Set(pressed);
            keyboard.ctrl.Set(k[(int)Key.LeftCtrl].isPressed || k[(int)Key.RightCtrl].isPressed);
            keyboard.shift.Set(k[(int)Key.LeftShift].isPressed || k[(int)Key.RightShift].isPressed);
        }

        public static void SetMousePosition(Vector2 screenPos)
        {
            mouseDelta += screenPos - mouse.pos.value;
            mouse.pos.value = screenPos;
        }

        public static void SetMouseButton(int button, bool pressed) => mouse.buttons[button].Set(pressed);

        public static void Scroll(Vector2 delta) => scrollDelta += delta;

        // Touches (touchId > 0): the first call adds a Touchscreen (Touchscreen.current); a touch keeps its slot until lifted.
        public static void SetTouch(int touchId, Vector2 screenPos, bool pressed)
        {
            touchscreen ??= new Touchscreen();
            var s = touchscreen.slots;
            var t = Array.Find(s, x => x.press.isPressed && x.id.value == touchId) ?? (pressed ? Array.Find(s, x => !x.press.isPressed) : null);
            if (t == null) return;
            if (t.id.value != touchId || !t.press.isPressed) { t.id.value = touchId; t.pending = default; t.pos.value = screenPos; }
            t.pending += screenPos - t.pos.value;
            t.pos.value = screenPos;
            t.press.Set(pressed);
        }

        public static void RemoveTouchscreen() => touchscreen = null;

        // Also run by PlayerLoopHost.Reset: releases every key, button and touch, clears pending deltas.
        public static void Reset()
        {
            keyboard = new Keyboard();
            mouse = new Mouse();
            touchscreen = null;
            mouseDelta = scrollDelta = default;
        }

        static void Latch()
        {
            foreach (var k in keyboard.keys) k.Latch();
            keyboard.ctrl.Latch();
            keyboard.shift.Latch();
            foreach (var b in mouse.buttons) b.Latch();
            mouse.del.value = mouseDelta;
            mouse.scr.value = scrollDelta;
            mouseDelta = scrollDelta = default;
            if (touchscreen == null) return;
            foreach (var t in touchscreen.slots)
            {
                t.press.Latch();
                t.del.value = t.pending;
                t.pending = default;
            }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public abstract class InputControl<T> where T : struct
    {
        internal T value;
        public virtual T ReadValue() => value;
    }

    public class AxisControl : InputControl<float> { }

    public class ButtonControl : AxisControl
    {
        bool state, pDown, pUp, down, up;
        public bool isPressed => state;
        public bool wasPressedThisFrame => down;
        public bool wasReleasedThisFrame => up;
        public override float ReadValue() => state ? 1f : 0f;
        internal void Set(bool pressed)
        {
            if (pressed == state) return;
            state = pressed;
            if (pressed) pDown = true; else pUp = true;
        }
        internal void Latch() { down = pDown; up = pUp; pDown = pUp = false; }
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control : InputControl<Vector2> { }

    public class IntegerControl : InputControl<int> { }

    public class TouchControl
    {
        internal readonly ButtonControl pressControl = new ButtonControl();
        internal readonly Vector2Control pos = new Vector2Control(), del = new Vector2Control();
        internal readonly IntegerControl id = new IntegerControl();
        internal Vector2 pending;
        public ButtonControl press => pressControl;
        public Vector2Control position => pos;
        public Vector2Control delta => del;
        public IntegerControl touchId => id;
    }
}
