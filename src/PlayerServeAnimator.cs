/*
 * When the delivery interactor's OrderCompleted stream emits, marks the player busy, locks
 * movement and sets the animator's serve bool, then clears all three after durationSec. One
 * CancellationTokenSource tracks the pending end. A new trigger cancels it and starts over unless
 * restartIfTriggeredAgain is false. Init must run to subscribe.
 */
using Cysharp.Threading.Tasks;
using R3;
using System;
using System.Threading;
using UnityEngine;

#nullable disable

public sealed class PlayerServeAnimator : MonoBehaviour, IInitializable
{
    [Header("必須")]
    [SerializeField] private PlayerDeliveryInteractor deliveryInteractor;
    [SerializeField] private PlayerMoveAgent2D moveAgent;
    [SerializeField] private PlayerBusyModel busy;

    [Header("Animatorパラメータ")]
    [SerializeField] private string serveParamName = "Serve";
    [SerializeField] private Animator playerAnimator;

    [Header("シーケンス")]
    [Min(0f)]
    [SerializeField] private float durationSec = 0.8f;
    [SerializeField] private bool restartIfTriggeredAgain = true;

    private int serveParamHash;
    private CancellationTokenSource cts;
    private bool running;
    private CompositeDisposable disposable;

    /// <summary>
    /// Editor callback that fills the references from this object and its children when the
    /// component is added or reset.
    /// </summary>
    private void Reset()
    {
        deliveryInteractor = GetComponentInChildren<PlayerDeliveryInteractor>();
        moveAgent = GetComponent<PlayerMoveAgent2D>();
        busy = GetComponent<PlayerBusyModel>();
        playerAnimator = GetComponentInChildren<Animator>();
    }

    public void Init()
    {
        serveParamHash = Animator.StringToHash(serveParamName);
        running = false;
        // Cancels any end still pending from a previous sequence.
        CancelRunning();

        disposable?.Dispose();
        disposable = new CompositeDisposable();

        if (playerAnimator != null)
            playerAnimator.SetBool(serveParamHash, false);

        deliveryInteractor.OrderCompleted
            .Subscribe(_ => Trigger())
            .AddTo(disposable);
    }

    private void OnDestroy()
    {
        disposable?.Dispose();
        CancelRunning();
    }

    private void Trigger()
    {
        // While running with restart disabled, further completions are ignored.
        if (running && !restartIfTriggeredAgain) return;

        CancelRunning();
        running = true;

        busy.SetBusy(true);
        moveAgent.LockMove();

        if (playerAnimator != null)
            playerAnimator.SetBool(serveParamHash, true);

        cts = new CancellationTokenSource();
        EndAfterDelay(cts.Token).Forget();
    }

    private async UniTaskVoid EndAfterDelay(System.Threading.CancellationToken token)
    {
        // A cancelled wait skips the reset steps below, so the state this sequence set is cleared
        // only by a sequence that finishes.
        try
        {
            if (durationSec > 0f)
                await UniTask.Delay((int)(durationSec * 1000f), false, PlayerLoopTiming.Update, token);

            if (playerAnimator != null)
                playerAnimator.SetBool(serveParamHash, false);

            moveAgent.UnlockMove();
            busy.SetBusy(false);
            running = false;
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Cancels, disposes and nulls the source, so repeated calls do nothing.
    /// </summary>
    private void CancelRunning()
    {
        if (cts == null) return;
        cts.Cancel();
        cts.Dispose();
        cts = null;
    }
}
