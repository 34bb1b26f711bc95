/*
 * Plays a repeating sound effect while the player moves carrying water, starting after a delay of
 * continuous movement and shortening the interval down to a floor as movement goes on. Init
 * subscribes to the game timer's elapsed value and to the carrier's water-change event to maintain
 * timerOk and hasWater. TickAsync checks those flags together with the busy and moving state, and
 * any failed check resets both the movement timer and the cooldown. The subscriptions are released
 * in OnDestroy.
 */
using Cysharp.Threading.Tasks;
using R3;
using System;
using System.Threading;
using UnityEngine;
using ZalroFen;

#nullable disable

public sealed class PlayerMoveWaterSeEmitter : MonoBehaviour, IInitializable, ITickableAsync
{
    [SerializeField] private bool waitForTimerStart = true;

    [Header("効果音")]
    [SerializeField] private SoundManager.SE se = SoundManager.SE.Water;

    [Header("開始遅延")]
    [Min(0f)]
    [SerializeField] private float startAfterSec = 0.6f;

    [Header("間隔")]
    [Min(0.05f)]
    [SerializeField] private float baseIntervalSec = 1.2f;
    [Min(0f)]
    [SerializeField] private float rampPerSec = 0.25f;
    [Min(0.02f)]
    [SerializeField] private float minIntervalSec = 0.25f;

    [Header("必須")]
    [SerializeField] private PlayerMoveAgent2D moveAgent;
    [SerializeField] private PlayerCarryWater carryWater;
    [SerializeField] private PlayerBusyModel busy;

    [Header("任意")]
    [SerializeField] private GameTimer gameTimer;

    private bool initialized;
    private CompositeDisposable disposables;

    private float movingContinuousSec;
    private float seCooldown;
    private bool timerOk;
    private bool hasWater;

    public void Init()
    {
        // Runs once; later calls return without resubscribing.
        if (initialized) return;
        initialized = true;

        disposables?.Dispose();
        disposables = new CompositeDisposable();

        movingContinuousSec = 0f;
        seCooldown = 0f;
        // The water state is read once here, and later changes arrive through the event.
        hasWater = carryWater != null && carryWater.HasWater;
        // With a timer set and waiting enabled, this starts false and becomes true only when the
        // subscription reports an elapsed value above zero.
        timerOk = !waitForTimerStart || gameTimer == null;

        if (waitForTimerStart && gameTimer != null)
        {
            gameTimer.Elapsed
                .Select(t => t > 0f)
                .DistinctUntilChanged()
                .Subscribe(v =>
                {
                    timerOk = v;
                    if (!timerOk)
                    {
                        movingContinuousSec = 0f;
                        seCooldown = 0f;
                    }
                })
                .AddTo(disposables);
        }

        // Wraps the Action<bool> event as an observable, and DistinctUntilChanged drops repeats of
        // the same value.
        Observable.FromEvent<Action<bool>, bool>(
                h => v => h(v),
                h => carryWater.HasWaterChanged += h,
                h => carryWater.HasWaterChanged -= h)
            .DistinctUntilChanged()
            .Subscribe(v =>
            {
                hasWater = v;
                if (!hasWater)
                {
                    movingContinuousSec = 0f;
                    seCooldown = 0f;
                }
            })
            .AddTo(disposables);
    }

    private void OnDestroy()
    {
        disposables?.Dispose();
        disposables = null;
    }

    public UniTask TickAsync(CancellationToken token)
    {
        if (token.IsCancellationRequested) return UniTask.CompletedTask;
        if (!initialized) return UniTask.CompletedTask;

        if (!timerOk)
        {
            movingContinuousSec = 0f;
            seCooldown = 0f;
            return UniTask.CompletedTask;
        }

        if (busy != null && busy.IsBusy)
        {
            movingContinuousSec = 0f;
            seCooldown = 0f;
            return UniTask.CompletedTask;
        }

        bool isMoving = moveAgent != null && moveAgent.IsMoving;
        if (!hasWater || !isMoving)
        {
            movingContinuousSec = 0f;
            seCooldown = 0f;
            return UniTask.CompletedTask;
        }

        float dt = Time.deltaTime;
        movingContinuousSec += dt;
        if (movingContinuousSec < startAfterSec)
            return UniTask.CompletedTask;

        float rampSec = movingContinuousSec - startAfterSec;
        float interval = baseIntervalSec;
        if (rampPerSec > 0f)
            interval = baseIntervalSec / (1f + rampPerSec * rampSec);
        interval = Mathf.Max(minIntervalSec, interval);

        seCooldown -= dt;
        // The cooldown starts at 0, so the first sound plays on the first tick past startAfterSec,
        // and each new cooldown uses the interval at that moment.
        if (seCooldown <= 0f)
        {
            SoundManager.PlaySE(se);
            seCooldown = interval;
        }

        return UniTask.CompletedTask;
    }
}
