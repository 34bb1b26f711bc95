/*
 * Plays screen fades through an Animator by setting a trigger and jumping straight to a named
 * state, and keeps one static Instance chosen in Awake. FadeInAsync and FadeOutAsync cancel any
 * earlier wait, start the state, and finish when the animator leaves that state or completes it.
 * The _Timeline variants start the same animation without waiting. ShowImmediate snaps to the last
 * frame of the fade-out state, and Clear deactivates the animator's object. All of these share one
 * CancellationTokenSource, so a new fade, show or clear stops the pending wait of the previous
 * one.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// インゲームの画面フェード。
/// - FadeIn: 通常はBlack/Brightness=0(暗い状態)からBrightness=1(透明)へフェードイン
/// - FadeOut: Brightness=1(透明)からBrightness=0(暗い状態)へフェードアウト
/// </summary>
public sealed class InGameScreenFade : MonoBehaviour
{
    [Header("アニメーター")]
    [SerializeField] private Animator animator;

    [Header("トリガー")]
    [SerializeField] private string fadeInTrigger = "FadeIn";
    [SerializeField] private string fadeOutTrigger = "FadeOut";

    [Header("ステート名")]
    [SerializeField] private string fadeInState = "FadeIn";
    [SerializeField] private string fadeOutState = "FadeOut";

    private CancellationTokenSource cts;

    public static InGameScreenFade Instance { get; private set; }

    private void Awake()
    {
        // A duplicate destroys its own GameObject and returns before taking over Instance, so the
        // first one stays.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;

        // The fallback search includes inactive children.
        if (animator == null)
            animator = GetComponentInChildren<Animator>(true);
    }

    private void OnDestroy()
    {
        Cancel();

        // Only the registered instance clears the static, so a destroyed duplicate cannot wipe the
        // surviving one.
        if (Instance == this)
            Instance = null;
    }

    /// <summary>
    /// フェードイン（暗い → 透明）
    /// </summary>
    public UniTask FadeInAsync() => PlayAsync(fadeInTrigger, fadeInState);

    /// <summary>
    /// フェードアウト（透明 → 暗い）
    /// </summary>
    public UniTask FadeOutAsync() => PlayAsync(fadeOutTrigger, fadeOutState);

    public void FadeIn_Timeline() => PlayNoWait(fadeInTrigger, fadeInState);

    public void FadeOut_Timeline() => PlayNoWait(fadeOutTrigger, fadeOutState);

    /// <summary>
    /// 即座に表示（フェードアウト完了の状態にする）
    /// </summary>
    public void ShowImmediate() => ShowImmediateInternal();

    /// <summary>
    /// 即座に非表示（フェード用オブジェクトを無効化する）
    /// </summary>
    public void Clear() => HideImmediately();

    /// <summary>
    /// 進行中のフェードを打ち切る（Animator受付は継続）
    /// </summary>
    public void Cancel()
    {
        // Cancelling makes the Yield inside a pending WaitForStateEndAsync throw
        // OperationCanceledException, so an awaiting caller sees cancellation rather than normal
        // completion.
        cts?.Cancel();
        cts?.Dispose();
        cts = null;
    }

    private void PlayNoWait(string trigger, string stateName)
    {
        if (animator == null) return;

        if (!animator.gameObject.activeSelf)
            animator.gameObject.SetActive(true);

        // Both triggers are reset so that a leftover trigger from the opposite fade cannot start a
        // transition after the direct Play below.
        animator.ResetTrigger(fadeInTrigger);
        animator.ResetTrigger(fadeOutTrigger);
        animator.SetTrigger(trigger);

        // 新しいアニメーションを即時開始
        int stateHash = Animator.StringToHash(stateName);
        // Playing at normalized time 0 restarts the state even if it is already current.
        // Update(0f) applies the change this frame instead of on the next animator update.
        animator.Play(stateHash, 0, 0f);
        animator.Update(0f);
    }

    /// <summary>
    /// アニメーション再生。Cancelで中断される。
    /// </summary>
    private async UniTask PlayAsync(string trigger, string stateName)
    {
        Cancel();
        cts = new CancellationTokenSource();

        PlayNoWait(trigger, stateName);

        // Waiting starts only after PlayNoWait, and the token belongs to the source created just
        // above for this call.
        await WaitForStateEndAsync(layer: 0, stateName: stateName, cts.Token);
    }

    private async UniTask WaitForStateEndAsync(int layer, string stateName, CancellationToken token)
    {
        int stateHash = Animator.StringToHash(stateName);

        // 遷移や再生開始の反映待ち
        await UniTask.Yield(PlayerLoopTiming.Update, token);

        while (!token.IsCancellationRequested)
        {
            var info = animator.GetCurrentAnimatorStateInfo(layer);

            // 対象ステート以外に遷移したら終了扱い
            if (info.shortNameHash != stateHash)
                return;

            // 遷移中でなく、正規化時間が1以上なら終了
            if (!animator.IsInTransition(layer) && info.normalizedTime >= 1f)
                return;

            await UniTask.Yield(PlayerLoopTiming.Update, token);
        }
    }

    private void HideImmediately()
    {
        Cancel();

        if (animator == null) return;

        animator.ResetTrigger(fadeInTrigger);
        animator.ResetTrigger(fadeOutTrigger);
        // Triggers are reset before deactivation so that none is still pending when the object is
        // reactivated.
        animator.gameObject.SetActive(false);
    }

    private void ShowImmediateInternal()
    {
        Cancel();

        if (animator == null) return;

        if (!animator.gameObject.activeSelf)
            animator.gameObject.SetActive(true);

        animator.ResetTrigger(fadeInTrigger);
        animator.ResetTrigger(fadeOutTrigger);

        int stateHash = Animator.StringToHash(fadeOutState);
        // Normalized time 1 on the fade-out state is its final frame, which the summary describes
        // as fully dark. Update(0f) shows it immediately.
        animator.Play(stateHash, 0, 1f);
        animator.Update(0f);
    }
}
