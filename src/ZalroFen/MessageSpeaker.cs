/*
 * Shows a single message window that opens by stretching its height up from zero and closes the
 * same way on Clear. In play mode it types text through the TextAnimator typewriter. The public
 * calls SetVoice, Speak, SpeakInstant and Clear each start with EnsureReady, which initializes on
 * first use. EnsureReady refuses to act when the text component is missing, or in play mode when
 * the typewriter is missing. The component also runs in the editor, so the steps branch on
 * Application.isPlaying. The editor path sets text and scale directly, with no tweens and no
 * deactivation of duplicates.
 */
using DG.Tweening;
using Febucci.TextAnimatorCore.Text;
using Febucci.TextAnimatorForUnity;
using TMPro;
using UnityEngine;
using ZalroFen;

namespace ZalroFen
{
    [ExecuteAlways]
    public sealed class MessageSpeaker : MonoBehaviour, IInitializable
    {
        public static MessageSpeaker Instance { get; private set; }

        [Header("UI参照")]
        [SerializeField] private GameObject windowRoot;
        [SerializeField] private RectTransform windowRect;
        [SerializeField] private TMP_Text text;
        [SerializeField] private TypewriterComponent typewriter;

        [Header("SE再生（任意）")]
        [SerializeField] private TypewriterMessageSE seWriter;

        [Header("アニメーション")]
        [SerializeField] private float appearDuration = 0.25f;
        [SerializeField] private Ease appearEase = Ease.OutBack;
        [SerializeField] private float disappearDuration = 0.15f;
        [SerializeField] private Ease disappearEase = Ease.InBack;

        [Header("オプション")]
        [SerializeField] private bool dontDestroyOnLoad = true;

        private bool initialized;
        /// <summary>
        /// The one running show or hide tween. Each new tween kills the previous one, so two tweens
        /// never fight over the window's Y scale.
        /// </summary>
        private Tween windowTween;

        private void OnEnable()
        {
            if (!Application.isPlaying)
            {
                InitEditorPreview();
            }
        }

        private void OnDisable()
        {
            // Only edit mode releases Instance here. In play mode a disabled speaker keeps
            // Instance until it is destroyed.
            if (!Application.isPlaying && Instance == this)
            {
                Instance = null;
            }

            windowTween?.Kill();
            windowTween = null;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }

            windowTween?.Kill();
            windowTween = null;
        }

        public void Init()
        {
            if (initialized)
            {
                return;
            }

            // A second speaker in play mode deactivates itself and stays uninitialized, so the
            // first one keeps Instance.
            if (Instance != null && Instance != this && Application.isPlaying)
            {
                gameObject.SetActive(false);
                return;
            }

            Instance = this;
            if (dontDestroyOnLoad && Application.isPlaying)
            {
                DontDestroyOnLoad(gameObject);
            }

            AutoBindReferences();

            if (windowRoot != null)
            {
                windowRoot.SetActive(false);
            }

            if (windowRect != null)
            {
                // Collapsing Y to zero matches the point ShowWindow animates from, so the first
                // Speak opens from nothing.
                windowRect.localScale = new Vector3(1f, 0f, 1f);
            }

            initialized = true;
        }

        /// <summary>
        /// Binds references and claims Instance only if no speaker holds it. Unlike Init, it leaves
        /// the window's visibility and scale alone.
        /// </summary>
        private void InitEditorPreview()
        {
            AutoBindReferences();
            initialized = true;

            if (Instance == null)
            {
                Instance = this;
            }
        }

        private void AutoBindReferences()
        {
            if (text == null)
            {
                text = GetComponentInChildren<TMP_Text>(true);
            }

            // The typewriter and the SE writer are looked up on the same object as the text, not
            // among its children.
            if (typewriter == null && text != null)
            {
                typewriter = text.GetComponent<TypewriterComponent>();
            }

            if (seWriter == null && text != null)
            {
                seWriter = text.GetComponent<TypewriterMessageSE>();
            }

            if (windowRect == null && windowRoot != null)
            {
                windowRect = windowRoot.GetComponent<RectTransform>();
            }
        }

        public void SetVoice(TypewriterSeVoiceProfile.VoiceActor voice)
        {
            if (!EnsureReady())
            {
                return;
            }

            if (seWriter != null)
            {
                seWriter.SetVoice(voice);
            }
        }

        public void Speak(string message)
        {
            if (!EnsureReady())
            {
                return;
            }

            ShowWindow();

            if (Application.isPlaying)
            {
                // Non-null here because EnsureReady returns false in play mode when the typewriter
                // is missing.
                typewriter!.ShowText(message);
            }
            else
            {
                text!.text = message;
            }
        }

        public void SpeakInstant(string message)
        {
            if (!EnsureReady())
            {
                return;
            }

            // Skips the typewriter, so the whole message appears at once; in play mode the window
            // still animates open.
            ShowWindow();
            text!.text = message;
        }

        public void Clear()
        {
            if (!EnsureReady())
            {
                return;
            }

            // The text is cleared only after the close animation ends. A Speak issued before then
            // kills that tween, and DOTween's Kill does not run OnComplete. The old callback
            // therefore never deactivates the window or wipes the new text.
            HideWindow(() =>
            {
                if (text != null)
                {
                    text.text = string.Empty;
                }
            });
        }

        private void ShowWindow()
        {
            if (windowRoot == null || windowRect == null)
            {
                return;
            }

            if (!Application.isPlaying)
            {
                windowRoot.SetActive(true);
                windowRect.localScale = Vector3.one;
                return;
            }

            windowTween?.Kill();
            windowRoot.SetActive(true);
            windowRect.localScale = new Vector3(1f, 0f, 1f);
            // SetUpdate(true) runs the tween on unscaled time, so the window still opens while
            // Time.timeScale is 0.
            windowTween = windowRect
                .DOScaleY(1f, appearDuration)
                .SetEase(appearEase)
                .SetUpdate(true);
        }

        private void HideWindow(System.Action onComplete)
        {
            if (windowRoot == null || windowRect == null)
            {
                // With no window to animate, the callback runs at once, so Clear still empties the
                // text.
                onComplete?.Invoke();
                return;
            }

            if (!Application.isPlaying)
            {
                windowRect.localScale = new Vector3(1f, 0f, 1f);
                windowRoot.SetActive(false);
                onComplete?.Invoke();
                return;
            }

            windowTween?.Kill();
            windowTween = windowRect
                .DOScaleY(0f, disappearDuration)
                .SetEase(disappearEase)
                .SetUpdate(true)
                .OnComplete(() =>
                {
                    windowRoot.SetActive(false);
                    onComplete?.Invoke();
                });
        }

        private bool EnsureReady()
        {
            if (!initialized)
            {
                if (Application.isPlaying)
                {
                    // Lazy initialization lets a call that arrives before any Init still work.
                    Init();
                }
                else
                {
                    InitEditorPreview();
                }
            }

            if (text == null)
            {
                AutoBindReferences();
            }

            if (text == null)
            {
                Debug.LogWarning("MessageSpeaker: TMP_Text が見つかりません", this);
                return false;
            }

            // Edit mode tolerates a missing typewriter because Speak writes the text directly
            // there.
            if (Application.isPlaying && typewriter == null)
            {
                Debug.LogWarning("MessageSpeaker: TypewriterComponent が未設定です", this);
                return false;
            }

            return true;
        }
    }
}
