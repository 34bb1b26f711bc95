// Stand-in for the Unity engine's uGUI components (UnityEngine.UI): Graphic, Image, RawImage, Selectable, Button, Slider.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
        /// <summary>The nearest canvas on the object or an active parent.</summary>
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;

        /// <summary>Its own flag and every enabled CanvasGroup above it.</summary>
        public bool IsInteractable() => interactable && CanvasGroup.AllowAll(transform, g => g.interactable);
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (!isActiveAndEnabled || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }

        public float minValue = 0f;
        public float maxValue = 1f;
        public SliderEvent onValueChanged = new SliderEvent();
        [SerializeField] private float m_Value;

        /// <summary>Setting clamps into min..max and, when the value changes, calls onValueChanged.</summary>
        public float value
        {
            get => m_Value;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, minValue, maxValue);
            if (v == m_Value) return;
            m_Value = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }
}
