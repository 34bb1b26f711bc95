// Stand-in for the Input System's devices and controls (UnityEngine.InputSystem, .Controls): a control holds the
// last value the host gave it; the last mouse made is Mouse.current.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        internal object value;
        public InputDevice device { get; internal set; }
    }

    public class InputControl<TValue> : InputControl where TValue : struct
    {
        public TValue ReadValue() => value is TValue v ? v : default;
    }

    public class InputDevice
    {
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; private set; }
        public Vector2Control position { get; }

        public Mouse()
        {
            position = new Vector2Control { device = this };
            current = this;
        }
    }

    public class Touchscreen : InputDevice { }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float> { }
    public class Vector2Control : InputControl<Vector2> { }
}
