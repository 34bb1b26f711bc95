/*
 * Plays interface sound effects for a Selectable through the shared SoundManager. Hovering over
 * the control, or moving keyboard or pad focus onto it, plays the select sound; a pointer click or
 * a Submit plays the click sound. Every handler first requires the Selectable to be interactable,
 * then passes through Play. Play ignores the None cue, stays silent until SoundManager reports it
 * is ready, and can allow at most one sound per frame for this component.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalroFen
{
    /// <summary>
    /// ボタンSE。
    /// ・OnPointerClickで ClickSE
    /// ・ハイライト時(マウス/十字キー移動)で SelectSE
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Selectable))]
    public sealed class ButtonSe :
        MonoBehaviour,
        IPointerClickHandler,
        IPointerEnterHandler,
        ISubmitHandler,
        IMoveHandler
    {
        [Header("対象")]
        [SerializeField] private Selectable selectable;

        [Header("効果音")]
        [SerializeField] private ZalroFen.SoundManager.SE selectSe = ZalroFen.SoundManager.SE.Button_Select;
        [SerializeField] private ZalroFen.SoundManager.SE clickSe = ZalroFen.SoundManager.SE.Button_Submit;

        [Header("オプション")]
        [Tooltip("マウスホバーで選択SEを鳴らす")]
        [SerializeField] private bool playOnPointerEnter = true;

        [Tooltip("キー/パッド移動で選択SEを鳴らす")]
        [SerializeField] private bool playOnMove = true;

        [Tooltip("同フレーム内の二重再生防止")]
        [SerializeField] private bool suppressSameFrameDuplicate = true;

        /// <summary>
        /// Frame of the last sound from this component. The starting value -1 never equals
        /// Time.frameCount, so the first sound always passes the same-frame check.
        /// </summary>
        private int lastPlayedFrame = -1;

        private void Reset()
        {
            selectable = GetComponent<Selectable>();
        }

        private void Awake()
        {
            // Reset runs only in the editor, so this covers components added at runtime or a field
            // left empty in the inspector.
            if (selectable == null)
                selectable = GetComponent<Selectable>();
        }

        // マウスオーバー
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!playOnPointerEnter) return;
            if (!IsInteractable()) return;

            Play(selectSe);
        }

        // 十字キー/左スティック/Tabなどのナビ移動
        public void OnMove(AxisEventData eventData)
        {
            if (!playOnMove) return;
            if (!IsInteractable()) return;

            // 移動イベントは選択中のオブジェクトに届くため、それ以外に届いたものでは鳴らさない
            if (eventData.selectedObject != gameObject) return;

            Play(selectSe);
        }

        // クリック（マウス/タッチ）
        public void OnPointerClick(PointerEventData eventData)
        {
            if (!IsInteractable()) return;
            Play(clickSe);
        }

        // キーボード/パッドの Submit（Enter, Aボタン等）も Onclick相当に発できる
        public void OnSubmit(BaseEventData eventData)
        {
            if (!IsInteractable()) return;
            Play(clickSe);
        }

        private bool IsInteractable()
        {
            return selectable != null && selectable.IsInteractable();
        }

        private void Play(ZalroFen.SoundManager.SE se)
        {
            if (se == ZalroFen.SoundManager.SE.None)
                return;

            // SoundManager が未生成なら鳴らさない
            if (!ZalroFen.SoundManager.IsInitialized || ZalroFen.SoundManager.Instance == null)
                return;

            // With suppression on, whichever event arrives first in a frame wins. If a click and a
            // Submit both land on frame 120, only the first plays, and a select sound played on
            // that frame would also block the click sound.
            if (suppressSameFrameDuplicate)
            {
                if (lastPlayedFrame == Time.frameCount)
                    return;
                lastPlayedFrame = Time.frameCount;
            }

            // ★完全修飾で指定（SoundManagerの名前空間が同一でも確実に）
            ZalroFen.SoundManager.PlaySE(se);
        }
    }
}
