/*
 * Raises the gauge every tick at addPerSecond, scaled by two level-dependent multipliers. At level
 * 3 the rate is boosted while the player has stood still near the delivery target long enough or
 * while the gaman state is on, and that customer's hint sprite is shown. At level 5 the rate
 * follows a curve over game progress. When waitForTimerStart is set and a timer is assigned, ticks
 * add nothing until the timer's elapsed value first goes above zero, and Init must run before
 * TickAsync.
 */
using Cysharp.Threading.Tasks;
using R3;
using UnityEngine;
public sealed class PeeGaugeAutoIncrease : MonoBehaviour, IInitializable, ITickableAsync
{
    private const int HypnosisLevelBoostInFrontCustomer = 3;
    private const int HypnosisLevelBoostNearGameEnd = 5;

    [Header("増加設定")]
    [SerializeField, Min(0f)] private float addPerSecond = 1f;
    [SerializeField] private bool waitForTimerStart = true;

    [Header("参照")]
    [SerializeField] private PeeGaugeModel peeGauge;
    [SerializeField] private PlayerMoveAgent2D moveAgent;
    [SerializeField] private PlayerDeliveryInteractor deliveryInteractor;
    [SerializeField] private PlayerGamanState gamanState;

    [Header("任意: ゲーム時間")]
    [SerializeField] private GameTimer gameTimer;

    [Header("催眠Lv3ボーナス")]
    [SerializeField, Min(0f)] private float frontStopRequiredSec = 1.5f;
    [SerializeField, Min(1f)] private float lv3IncreaseMultiplier = 10f;

    [Header("催眠Lv5ボーナス")]
    [Tooltip("x=ゲーム進行度（0=開始、1=終了）、y=尿意増加倍率")]
    [SerializeField]
    private AnimationCurve lv5TimePressureMultiplier = new AnimationCurve(
        new Keyframe(0f, 1f, 0f, 0f),
        new Keyframe(0.7f, 1f, 0f, 0f),
        new Keyframe(0.9f, 1.4f, 0f, 0f),
        new Keyframe(1f, 2f, 0f, 0f));

    private bool initialized;
    private bool isRunning;
    private float frontStopTimer;
    private CustomerOrder hintedCustomer;
    /// <summary>
    /// Holds only the timer-start subscription; replacing the container ends that subscription.
    /// </summary>
    private CompositeDisposable gateDisposables;

    public void Init()
    {
        // Later calls return here, so the gate and its subscription are set up only once per
        // component.
        if (initialized) return;
        gateDisposables?.Dispose();
        gateDisposables = new CompositeDisposable();

        // Without a timer there is nothing to wait for, so the gauge runs at once.
        isRunning = !waitForTimerStart || gameTimer == null;
        frontStopTimer = 0f;

        if (waitForTimerStart && gameTimer != null)
        {
            gameTimer.Elapsed
                .Subscribe(elapsed =>
                {
                    if (isRunning) return;
                    if (elapsed > 0f)
                    {
                        isRunning = true;
                        // After the first positive elapsed value the gate stays open for good, and
                        // the subscription is dropped by disposing its container.
                        gateDisposables?.Dispose();
                        gateDisposables = new CompositeDisposable();
                    }
                })
                .AddTo(gateDisposables);
        }
        initialized = true;
    }

    void OnDestroy()
    {
        // Hides any hint this component left on a customer.
        SetHintCustomer(null);
        gateDisposables?.Dispose();
        gateDisposables = null;
    }

    public UniTask TickAsync(System.Threading.CancellationToken token)
    {
        if (!initialized)
        {
            Debug.LogError("PeeGaugeAutoIncrease: Init() was not called.");
            return UniTask.CompletedTask;
        }

        if (!isRunning || addPerSecond <= 0f)
        {
            return UniTask.CompletedTask;
        }

        float dt = Time.deltaTime;
        // For example, addPerSecond 1 with a level 3 boost of 10 at 60 fps adds 1 × 10 × 1 × 1/60
        // ≈ 0.17 per tick; the model clamps the result.
        float requestedAdd = addPerSecond * (GetHypnosisLevel3Multiplier(dt) * GetHypnosisLevel5Multiplier()) * dt;
        peeGauge.Add(requestedAdd);
        return UniTask.CompletedTask;
    }

    private float GetHypnosisLevel3Multiplier(float dt)
    {
        // Any level other than 3 resets the stop timer and clears the hint, so neither carries
        // over.
        if (DataManager.PlayData.level != HypnosisLevelBoostInFrontCustomer)
        {
            frontStopTimer = 0f;
            SetHintCustomer(null);
            return 1f;
        }

        CustomerOrder target = deliveryInteractor != null ? deliveryInteractor.CurrentTarget : null;
        if (target == null)
        {
            frontStopTimer = 0f;
            SetHintCustomer(null);
            return 1f;
        }

        // With no move agent assigned, the player counts as stopped.
        bool isStopped = !(moveAgent != null && moveAgent.IsMoving);
        if (isStopped)
        {
            // Any movement resets the timer, so the stop must last without a break for
            // frontStopRequiredSec (1.5 s by default).
            frontStopTimer += Mathf.Max(0f, dt);
        }
        else
        {
            frontStopTimer = 0f;
        }

        bool canBoost = frontStopTimer >= frontStopRequiredSec;
        // 我慢中はLv3相当の加速を維持する（停止条件に依存しない）
        bool isGaman = gamanState != null && gamanState.IsGaman;
        bool shouldShowHint = canBoost || isGaman;
        SetHintCustomer(shouldShowHint ? target : null);

        if (!shouldShowHint)
        {
            return 1f;
        }
        // Multipliers below 1 are raised to 1, so the boost never slows the gauge.
        return Mathf.Max(1f, lv3IncreaseMultiplier);
    }
    private void SetHintCustomer(CustomerOrder customer)
    {
        // Setting visibility again for the same customer restores the hint if something else hid
        // it, such as that customer's own reset.
        if (hintedCustomer == customer)
        {
            if (hintedCustomer != null)
            {
                hintedCustomer.SetLv3HintVisible(true);
            }
            return;
        }

        // The previous customer's hint is hidden before switching, so this component shows at most
        // one hint.
        if (hintedCustomer != null)
        {
            hintedCustomer.SetLv3HintVisible(false);
        }

        hintedCustomer = customer;

        if (hintedCustomer != null)
        {
            hintedCustomer.SetLv3HintVisible(true);
        }
    }
    private float GetHypnosisLevel5Multiplier()
    {
        if (DataManager.PlayData.level != HypnosisLevelBoostNearGameEnd)
        {
            return 1f;
        }

        if (gameTimer == null || lv5TimePressureMultiplier == null)
        {
            return 1f;
        }

        float remaining01 = gameTimer.Remaining01.CurrentValue;
        // Progress is one minus the remaining fraction. With the default curve the multiplier
        // stays 1 until 0.7, reaches 1.4 at 0.9 and 2 at the end; 10% time left gives 1.4.
        float progress01 = 1f - Mathf.Clamp01(remaining01);
        float multiplier = lv5TimePressureMultiplier.Evaluate(progress01);

        // Curve values below 1 are raised to 1.
        return Mathf.Max(1f, multiplier);
    }
}
