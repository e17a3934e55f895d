// Stand-in for the Unity engine (not the engine itself): the legacy KeyCode and one keyboard of the Input
// System, whose keys the host holds and releases.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public enum KeyCode
    {
        None,
        Space,
        Escape,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift,
        LeftShift
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>Named as the Input System names keys, so each KeyCode above maps to the Key of its name.</summary>
    public enum Key
    {
        None,
        Space,
        Enter,
        Escape,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftShift,
        RightShift
    }

    public sealed class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current { get; internal set; } = new Keyboard();

        /// <summary>Key.None names no key, so, as in the Input System, it is out of range.</summary>
        public KeyControl this[Key key] => key == Key.None ? throw new ArgumentOutOfRangeException(nameof(key))
            : _keys.TryGetValue(key, out KeyControl control) ? control : _keys[key] = new KeyControl();
        public KeyControl wKey => this[Key.W];
        public KeyControl aKey => this[Key.A];
        public KeyControl sKey => this[Key.S];
        public KeyControl dKey => this[Key.D];
        public KeyControl rightShiftKey => this[Key.RightShift];

        /// <summary>Host side: holds exactly these keys from the next frame on and releases the others.</summary>
        public void Hold(params Key[] keys)
        {
            foreach (Key key in Enum.GetValues<Key>()[1..])
            {
                this[key].Set(Array.IndexOf(keys, key) >= 0);
            }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public sealed class KeyControl
    {
        private int _pressFrame = -1;

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => isPressed && _pressFrame == Time.frameCount;

        internal void Set(bool held)
        {
            if (held && !isPressed)
            {
                _pressFrame = Time.frameCount + 1;
            }

            isPressed = held;
        }
    }
}
