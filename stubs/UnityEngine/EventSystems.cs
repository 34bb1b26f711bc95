// Stand-in for the Unity engine's UI event interfaces and event data (UnityEngine.EventSystems), plus host helpers that send pointer events.
using System;
using System.Linq;

namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface ISubmitHandler { void OnSubmit(BaseEventData eventData); }
    public interface IMoveHandler { void OnMove(AxisEventData eventData); }

    public class BaseEventData
    {
        public GameObject selectedObject { get; }
    }

    public class PointerEventData : BaseEventData { }
    public class AxisEventData : BaseEventData { }

    /// <summary>
    /// Host: a pointer click or hover on a UI object, as the event system delivers it: only when the object is active in the
    /// hierarchy; goes to the nearest object (itself or up its parents) that has an active, enabled handler, and to all of
    /// that object's handlers. Returns whether one got it.
    /// </summary>
    public static class UIEvents
    {
        public static bool Click(GameObject target) => Send<IPointerClickHandler>(target, h => h.OnPointerClick(new PointerEventData()));
        public static bool Hover(GameObject target) => Send<IPointerEnterHandler>(target, h => h.OnPointerEnter(new PointerEventData()));

        private static bool Send<T>(GameObject target, Action<T> call)
        {
            if (target == null || !target.activeInHierarchy) return false;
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
