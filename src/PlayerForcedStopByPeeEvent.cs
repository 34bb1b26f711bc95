/*
 * Freezes the player for a fixed time by marking them busy, locking movement and setting the Stun
 * Animator flag, then undoes all three when the delay ends. A repeat Trigger restarts the timer,
 * or is ignored while running when restartIfTriggeredAgain is false.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

public sealed class PlayerForcedStopByPeeEvent : MonoBehaviour, IInitializable
{
    [Header("Animatorパラメータ")]
    [SerializeField] private string stunParamName = "Stun";

    [Header("シーケンス")]
    [SerializeField, Min(0f)] private float durationSec = 1.2f;
    [Tooltip("演出中に再発火したら時間をリセットして延長する")]
    [SerializeField] private bool restartIfTriggeredAgain = true;

    [Header("必須")]
    [SerializeField] private PlayerMoveAgent2D moveAgent;
    [SerializeField] private PlayerBusyModel busy;
    [SerializeField] private Animator playerAnimator;

    private int stunParamHash;
    private CancellationTokenSource cts;
    private bool running;

    public void Init()
    {
        stunParamHash = Animator.StringToHash(stunParamName);
        running = false;

        // Init resets running and Stun and cancels any timer; it does not call UnlockMove or
        // SetBusy.
        CancelRunning();

        playerAnimator.SetBool(stunParamHash, false);
    }

    private void OnDestroy()
    {
        CancelRunning();
    }

    public void Trigger()
    {
        // 弱めに多重防止
        if (running && !restartIfTriggeredAgain)
        {
            return;
        }

        // Cancelling the old timer skips its release, so the lock carries over and only the newest
        // timer releases it.
        CancelRunning();
        running = true;

        busy.SetBusy(true);
        moveAgent.LockMove();

        playerAnimator.SetBool(stunParamHash, true);

        cts = new CancellationTokenSource();
        EndAfterDelay(cts.Token).Forget();
    }

    private async UniTaskVoid EndAfterDelay(CancellationToken token)
    {
        try
        {
            // With durationSec at 0 no await happens, so the release runs synchronously inside
            // Trigger.
            if (durationSec > 0f)
            {
                await UniTask.Delay(
                    (int)(durationSec * 1000f),
                    ignoreTimeScale: false,
                    PlayerLoopTiming.Update,
                    token
                );
            }

            playerAnimator.SetBool(stunParamHash, false);

            moveAgent.UnlockMove();
            busy.SetBusy(false);

            running = false;
        }
        catch (System.OperationCanceledException)
        {
            // 何もしない（終了はしない）
        }
    }

    private void CancelRunning()
    {
        if (cts == null) return;

        cts.Cancel();
        cts.Dispose();
        cts = null;
    }
}
