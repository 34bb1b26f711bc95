// Stand-in for R3's Unity extension (R3): Button.OnClickAsObservable.
using UnityEngine.Events;
using UnityEngine.UI;

namespace R3
{
    public static class UnityUIComponentExtensions
    {
        /// <summary>A Unit for each onClick; the listener is removed when the subscription is disposed.</summary>
        public static Observable<Unit> OnClickAsObservable(this Button button)
            => Observable.FromEvent<UnityAction>(h => () => h(), h => button.onClick.AddListener(h), h => button.onClick.RemoveListener(h));
    }
}
