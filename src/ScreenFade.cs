/*
 * Scene-surviving singleton that plays fade-in and fade-out states on an Animator and can
 * optionally wait for them to finish. A fade call resets both triggers, sets the chosen one and
 * jumps the state to its start. The async versions then poll each frame until the state ends or is
 * left. Only one wait is tracked at a time: starting a new one, or hiding or showing immediately,
 * cancels the previous wait. Timeline behaviours use the non-waiting methods.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

public sealed class ScreenFade : MonoBehaviour
{
    public static ScreenFade Instance { get; private set; }

    [Header("アニメーター")]
    [SerializeField] private Animator animator;

    [Header("トリガー")]
    [SerializeField] private string fadeInTrigger = "FadeIn";
    [SerializeField] private string fadeOutTrigger = "FadeOut";

    [Header("ステート名")]
    [SerializeField] private string fadeInState = "FadeIn";
    [SerializeField] private string fadeOutState = "FadeOut";

    private CancellationTokenSource cts;

    private void Awake()
    {
        // A second instance destroys itself, which keeps the first one as Instance.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);

        if (animator == null)
        {
            // The argument true lets the search find an Animator on an inactive child.
            animator = GetComponentInChildren<Animator>(true);
        }

    }

    private void OnDestroy()
    {
        // Stops any pending wait before the object goes away.
        Cancel();

        if (Instance == this)
        {
            Instance = null;
        }
    }

    public UniTask FadeInAsync()
    {
        return PlayAsync(fadeInTrigger, fadeInState);
    }

    public UniTask FadeOutAsync()
    {
        return PlayAsync(fadeOutTrigger, fadeOutState);
    }

    public void FadeIn_Timeline()
    {
        PlayNoWait(fadeInTrigger, fadeInState);
    }

    public void FadeOut_Timeline()
    {
        PlayNoWait(fadeOutTrigger, fadeOutState);
    }

    /// <summary>
    /// フェード退場状態に即時切り替え（黒を表示）
    /// </summary>
    public void ShowImmediate()
    {
        ShowImmediateInternal();
    }

    public void Clear()
    {
        HideImmediately();
    }

    public void Cancel()
    {
        cts?.Cancel();
        cts?.Dispose();
        cts = null;
    }

    /// <summary>
    /// アニメーションを先頭から再生（非同期待ちなし）
    /// </summary>
    private void PlayNoWait(string trigger, string stateName)
    {
        if (animator == null)
        {
            return;
        }

        if (!animator.gameObject.activeSelf)
        {
            animator.gameObject.SetActive(true);
        }

        // Both triggers are reset so that a leftover trigger cannot fire a transition after the
        // forced state.
        animator.ResetTrigger(fadeInTrigger);
        animator.ResetTrigger(fadeOutTrigger);
        animator.SetTrigger(trigger);

        int stateHash = Animator.StringToHash(stateName);
        // Playing from normalized time 0 and updating by zero applies the state in this same
        // frame.
        animator.Play(stateHash, 0, 0f);
        animator.Update(0f);
    }

    /// <summary>
    /// アニメーションを先頭から再生（非同期待ち）
    /// </summary>
    private async UniTask PlayAsync(string trigger, string stateName)
    {
        // A new fade replaces any wait still running.
        Cancel();
        cts = new CancellationTokenSource();

        PlayNoWait(trigger, stateName);

        await WaitForStateEndAsync(0, stateName, cts.Token);
    }

    /// <summary>
    /// 再生終了を待つ
    /// </summary>
    private async UniTask WaitForStateEndAsync(int layer, string stateName, CancellationToken token)
    {
        int stateHash = Animator.StringToHash(stateName);

        // Yields one frame before the first check.
        await UniTask.Yield(PlayerLoopTiming.Update, token);

        while (!token.IsCancellationRequested)
        {
            var info = animator.GetCurrentAnimatorStateInfo(layer);

            // If another state has taken over, such as the opposite fade, the wait ends early.
            if (info.shortNameHash != stateHash)
            {
                break;
            }

            // Finishes once the state has reached the end of its first pass and no transition is
            // underway.
            if (!animator.IsInTransition(layer) && info.normalizedTime >= 1f)
            {
                break;
            }

            await UniTask.Yield(PlayerLoopTiming.Update, token);
        }
    }

    private void HideImmediately()
    {
        Cancel();

        if (animator == null)
        {
            return;
        }

        animator.ResetTrigger(fadeInTrigger);
        animator.ResetTrigger(fadeOutTrigger);

        // フェードアニメーション用のキャンバスも非表示
        animator.gameObject.SetActive(false);
    }

    private void ShowImmediateInternal()
    {
        Cancel();

        if (animator == null)
        {
            return;
        }

        if (!animator.gameObject.activeSelf)
        {
            animator.gameObject.SetActive(true);
        }

        animator.ResetTrigger(fadeInTrigger);
        animator.ResetTrigger(fadeOutTrigger);

        int stateHash = Animator.StringToHash(fadeOutState);
        // Normalized time 1 places the fade-out state on its final frame, so the screen is fully
        // covered at once.
        animator.Play(stateHash, 0, 1f);
        animator.Update(0f);
    }
}
