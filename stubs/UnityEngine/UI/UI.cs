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

        public bool IsInteractable() => interactable;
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

        public SliderEvent onValueChanged = new SliderEvent();
        [SerializeField] private float m_Value;

        /// <summary>Setting clamps into 0..1 and, when the value changes, calls onValueChanged.</summary>
        public float value
        {
            get => m_Value;
            set
            {
                float v = Mathf.Clamp01(value);
                if (v == m_Value) return;
                m_Value = v;
                onValueChanged.Invoke(v);
            }
        }
    }
}
