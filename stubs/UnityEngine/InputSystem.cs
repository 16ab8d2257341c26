// Stands in for Unity's Input System package (UnityEngine.InputSystem): a keyboard whose keys the host's input
// script presses and releases, and actions bound to keyboard paths ("<Keyboard>/w", 1DAxis composites).
// PlayerLoop updates it at the start of each frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button }

    public sealed class KeyControl
    {
        bool _held, _was;
        internal KeyControl() { }
        public bool isPressed => _held;
        public bool wasPressedThisFrame => _held && !_was;
        internal bool Requested;
        internal void Update() { _was = _held; _held = Requested; }
    }

    public sealed class Keyboard
    {
        readonly Dictionary<string, KeyControl> _keys = new Dictionary<string, KeyControl>(StringComparer.OrdinalIgnoreCase);
        public static Keyboard current { get; } = new Keyboard();

        /// <summary>A key by its control name ("w", "space", "leftArrow", "f2"…), as the binding paths name it.</summary>
        public KeyControl this[string name]
        {
            get
            {
                // Any name, whether it is a known key or not, gets a new control here. Unity's
                // keyboard indexer throws for a name it has no control for.
                if (!_keys.TryGetValue(name, out KeyControl key)) _keys[name] = key = new KeyControl();
                return key;
            }
        }

        public KeyControl f2Key => this["f2"];

        /// <summary>The host's input script: holds a key down or lets it go, seen from the next frame on.</summary>
        public void SetKey(string name, bool down) => this[name].Requested = down;

        internal void Update()
        {
            foreach (KeyControl key in _keys.Values) key.Update();
        }
    }

    public static class InputSystem
    {
        internal static readonly List<InputAction> Enabled = new List<InputAction>();

        /// <summary>Reads the keyboard and raises the actions' performed events; run once a frame.</summary>
        public static void Update()
        {
            Keyboard.current.Update();
            foreach (InputAction action in Enabled.ToArray()) action.Update();
        }
    }

    public sealed class InputAction : IDisposable
    {
        readonly List<string> _buttons = new List<string>();
        readonly List<(string negative, string positive)> _axes = new List<(string, string)>();
        float _last;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            if (binding != null) AddBinding(binding);
        }

        public bool enabled { get; private set; }
        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        static string KeyOf(string path) => path.Substring(path.LastIndexOf('/') + 1);

        public BindingSyntax AddBinding(string path)
        {
            _buttons.Add(KeyOf(path));
            return new BindingSyntax();
        }

        public CompositeSyntax AddCompositeBinding(string composite)
        {
            // The composite name is not read, so every composite acts as a 1DAxis of two keys.
            _axes.Add((null, null));
            return new CompositeSyntax(this, _axes.Count - 1);
        }

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            InputSystem.Enabled.Add(this);
        }

        public void Disable()
        {
            enabled = false;
            InputSystem.Enabled.Remove(this);
        }

        public void Dispose() => Disable();

        /// <summary>
        /// The float is boxed and then unboxed as T, so any T other than float throws
        /// InvalidCastException. Unity reads the type the bindings produce, such as Vector2.
        /// </summary>
        public T ReadValue<T>() where T : struct => (T)(object)Value();

        float Value()
        {
            if (!enabled) return 0f;
            float value = 0f;
            foreach (string key in _buttons)
                if (Keyboard.current[key].isPressed) value = 1f;
            foreach ((string negative, string positive) in _axes)
            {
                float axis = (positive != null && Keyboard.current[positive].isPressed ? 1f : 0f)
                             - (negative != null && Keyboard.current[negative].isPressed ? 1f : 0f);
                if (axis != 0f) value = axis;
            }
            return value;
        }

        internal void Update()
        {
            float value = Value();
            var context = new CallbackContext(this);
            if (_last == 0f && value != 0f) started?.Invoke(context);
            if (value != _last && value != 0f) performed?.Invoke(context);
            if (_last != 0f && value == 0f) canceled?.Invoke(context);
            _last = value;
        }

        public readonly struct CallbackContext
        {
            /// <summary>
            /// The context keeps nothing, so handlers must read the action itself. Unity's
            /// CallbackContext exposes the action and its ReadValue.
            /// </summary>
            public CallbackContext(InputAction action) { }
        }

        public struct BindingSyntax { }

        public struct CompositeSyntax
        {
            readonly InputAction _action;
            readonly int _index;
            internal CompositeSyntax(InputAction action, int index) { _action = action; _index = index; }

            public CompositeSyntax With(string part, string path)
            {
                var axis = _action._axes[_index];
                if (part == "Negative") axis.negative = KeyOf(path);
                else axis.positive = KeyOf(path);
                _action._axes[_index] = axis;
                return this;
            }
        }
    }
}
