// Stand-in for the Input System's actions (UnityEngine.InputSystem): InputAction with its phases and callback
// context, InputActionAsset and InputActionReference; the host presses and releases actions.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum InputActionPhase { Started, Performed, Canceled }

    public sealed class InputAction
    {
        private const float PressPoint = 0.5f;
        private object value;
        private InputControl activeControl;
        private bool inProgress;

        public InputAction(string name) { this.name = name; }

        public string name { get; }
        public bool enabled { get; private set; }
        public event Action<CallbackContext> started, performed, canceled;

        public void Enable() => enabled = true;

        // Disabling an action in progress cancels it.
        public void Disable()
        {
            Release();
            enabled = false;
        }

        public bool IsPressed() => value switch
        {
            float f => Math.Abs(f) >= PressPoint,
            Vector2 v => v.magnitude >= PressPoint,
            _ => false,
        };

        public TValue ReadValue<TValue>() where TValue : struct => value is TValue v ? v : default;

        // Host: the action's control takes this value (a float for buttons, a Vector2 for Move/Point): started on the
        // first actuation, then performed on every value. The control (e.g. Mouse.current.position) may be null.
        public void Simulate<TValue>(TValue newValue, InputControl control = null) where TValue : struct
        {
            if (!enabled) return;
            value = newValue;
            activeControl = control;
            if (control != null) control.value = newValue;
            if (!inProgress)
            {
                inProgress = true;
                started?.Invoke(new CallbackContext(this, InputActionPhase.Started));
            }
            performed?.Invoke(new CallbackContext(this, InputActionPhase.Performed));
        }

        // Host: the control goes back to rest; an action in progress is canceled with a default value.
        public void Release()
        {
            if (!enabled || !inProgress) return;
            inProgress = false;
            value = null;
            canceled?.Invoke(new CallbackContext(this, InputActionPhase.Canceled));
        }

        public readonly struct CallbackContext
        {
            internal CallbackContext(InputAction action, InputActionPhase phase) { this.action = action; this.phase = phase; }

            public InputAction action { get; }
            public InputActionPhase phase { get; }
            public bool performed => phase == InputActionPhase.Performed;
            public bool canceled => phase == InputActionPhase.Canceled;
            public InputControl control => action.activeControl;
            public TValue ReadValue<TValue>() where TValue : struct => action.ReadValue<TValue>();
        }
    }

    public class InputActionAsset : ScriptableObject
    {
        internal readonly List<InputAction> actions = new List<InputAction>();

        // Host: adds an action to the asset.
        public InputAction AddAction(string name)
        {
            var action = new InputAction(name);
            actions.Add(action);
            return action;
        }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            foreach (InputAction a in actions)
                if (string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase)) return a;
            if (throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in {name}");
            return null;
        }
    }

    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; private set; }

        public static InputActionReference Create(InputAction action)
        {
            var reference = CreateInstance<InputActionReference>();
            reference.action = action;
            return reference;
        }
    }
}
