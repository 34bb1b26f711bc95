// Stand-in for the Unity engine's UI event interfaces and event data (UnityEngine.EventSystems), plus host helpers that send pointer events.
using System;
using System.Linq;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }

    public class BaseEventData
    {
        public GameObject selectedObject { get; set; }
    }

    public class PointerEventData : BaseEventData { }
    public class AxisEventData : BaseEventData { }

    /// <summary>
    /// Host: a pointer click or hover on a UI object, as the event system delivers it: only when the object is active in the
    /// hierarchy and no CanvasGroup above blocks raycasts; goes to the nearest object (itself or up its parents) that has an
    /// active, enabled handler, and to all of that object's handlers. Returns whether one got it.
    /// </summary>
    public static class UIEvents
    {
        public static bool Click(GameObject target) => Send<IPointerClickHandler>(target, h => h.OnPointerClick(new PointerEventData()));
        public static bool Hover(GameObject target) => Send<IPointerEnterHandler>(target, h => h.OnPointerEnter(new PointerEventData()));

        private static bool Send<T>(GameObject target, Action<T> call)
        {
            if (target == null || !target.activeInHierarchy) return false;
            if (!CanvasGroup.AllowAll(target.transform, g => g.blocksRaycasts)) return false;
            for (Transform t = target.transform; t != null; t = t.parent)
            {
                T[] handlers = t.GetComponents<T>().Where(h => h is Behaviour b && b.isActiveAndEnabled).ToArray();
                if (handlers.Length == 0) continue;
                foreach (T h in handlers) call(h);
                return true;
            }
            return false;
        }
    }
}
