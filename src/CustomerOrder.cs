/*
 * Runs one customer's order cycle. While no order is open, TickAsync counts toward a randomly
 * sampled interval and may then place an order. While an order is open, it counts down the timeout
 * and blinks the order sprite near the end. PlaceOrder, Complete and Timeout flip HasOrder, show
 * or hide the sprite and raise the matching event; the two closing calls also resample the idle
 * interval so the next cycle starts fresh. Init and ResetForNewGame share one reset that uses a
 * shorter first interval and hides both sprites.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
public sealed class CustomerOrder : MonoBehaviour, IInitializable, ITickableAsync, IResettable
{
    [Header("必須表示")]
    [SerializeField] private SpriteRenderer orderSprite;
    [SerializeField] private SpriteRenderer lv3HintSprite;

    [Header("自動注文")]
    [Min(0.1f)][SerializeField] private float minOrderIntervalSec = 2f;
    [Min(0.1f)][SerializeField] private float maxOrderIntervalSec = 5f;
    [Range(0.1f, 1f)][SerializeField] private float firstOrderIntervalMultiplier = 0.6f;
    [Range(0f, 1f)][SerializeField] private float orderChance = 1f;

    [Header("タイムアウト")]
    [Min(0f)][SerializeField] private float orderTimeoutSec = 8f;

    [Header("点滅")]
    [Range(0f, 1f)][SerializeField] private float blinkStartRatio = 0.3f;
    [Min(0.05f)][SerializeField] private float blinkIntervalSec = 0.25f;

    /// <summary>
    /// Idle time counted toward nextOrderInterval; it only advances while no order is open.
    /// </summary>
    private float orderTimer;
    private float nextOrderInterval;
    private float blinkTimer;
    private bool blinkVisible = true;

    public bool HasOrder { get; private set; }
    public float RemainingTimeout { get; private set; }
    public event Action<CustomerOrder> OnOrdered;
    public event Action<CustomerOrder> OnCompleted;
    public event Action<CustomerOrder> OnTimedOut;

    public void SetLv3HintVisible(bool visible)
    {
        if (lv3HintSprite == null)
        {
            return;
        }
        lv3HintSprite.enabled = visible;
    }

    public void Init()
    {
        ResetStateForNewCycle();
    }

    public void ResetForNewGame()
    {
        ResetStateForNewCycle();
    }

    public UniTask TickAsync(System.Threading.CancellationToken token)
    {
        if (token.IsCancellationRequested)
        {
            return UniTask.CompletedTask;
        }

        float dt = Time.deltaTime;
        // A zero delta, as when Time.timeScale is 0, is replaced by 1/60 s, so the timers still
        // advance by one nominal frame per tick.
        if (dt <= 0f)
        {
            dt = 1f / 60f;
        }

        if (HasOrder)
        {
            TickTimeoutAndBlink(dt);
        }
        else
        {
            TickAutoOrder(dt);
        }

        return UniTask.CompletedTask;
    }

    private void TickAutoOrder(float dt)
    {
        orderTimer += dt;
        if (orderTimer < nextOrderInterval) return;

        orderTimer = 0f;
        // The interval is resampled before the chance roll, so a failed roll waits a whole new
        // interval. With orderChance 1, Random.value never exceeds it and every elapsed interval
        // places an order.
        nextOrderInterval = SampleNextInterval();
        if (UnityEngine.Random.value > orderChance) return;

        PlaceOrder();
    }

    private void TickTimeoutAndBlink(float dt)
    {
        // A timeout of 0 disables expiry: RemainingTimeout stays 0 and UpdateBlink does nothing,
        // so the order stays open until Complete.
        if (orderTimeoutSec > 0f)
        {
            RemainingTimeout -= dt;
            if (RemainingTimeout <= 0f)
            {
                Timeout();
                // Returning here keeps the blink logic from turning the sprite back on after
                // Timeout has hidden it.
                return;
            }
        }
        UpdateBlink(dt);
    }

    public void PlaceOrder()
    {
        // Ignored while an order is open, so repeated calls neither restart the timeout nor raise
        // OnOrdered twice.
        if (HasOrder) return;

        HasOrder = true;
        RemainingTimeout = orderTimeoutSec > 0f ? orderTimeoutSec : 0f;
        blinkTimer = 0f;
        blinkVisible = true;

        SetOrderSprite(true);
        OnOrdered?.Invoke(this);
    }

    public void Complete()
    {
        if (!HasOrder) return;

        // HasOrder is cleared before OnCompleted fires, so handlers that recount open orders
        // already see this one as closed.
        HasOrder = false;
        RemainingTimeout = 0f;
        SetOrderSprite(false);
        OnCompleted?.Invoke(this);
        orderTimer = 0f;
        nextOrderInterval = SampleNextInterval();
    }

    public void Timeout()
    {
        if (!HasOrder) return;

        HasOrder = false;
        RemainingTimeout = 0f;
        SetOrderSprite(false);
        OnTimedOut?.Invoke(this);
        orderTimer = 0f;
        nextOrderInterval = SampleNextInterval();
    }

    private void UpdateBlink(float dt)
    {
        if (orderTimeoutSec <= 0f) return;

        // Blinking begins once the remaining fraction drops to blinkStartRatio. With 8 s and 0.3
        // that is the last 2.4 s, toggling every blinkIntervalSec (0.25 s by default). Above the
        // ratio the sprite is forced on and the blink phase is reset.
        if (RemainingTimeout / orderTimeoutSec > blinkStartRatio)
        {
            if (!orderSprite.enabled) orderSprite.enabled = true;
            blinkTimer = 0f;
            blinkVisible = true;
            return;
        }

        blinkTimer += dt;
        if (blinkTimer >= blinkIntervalSec)
        {
            blinkTimer = 0f;
            blinkVisible = !blinkVisible;
            orderSprite.enabled = blinkVisible;
        }
    }

    private float SampleNextInterval()
    {
        // min is floored at 0.1 s and max is raised to at least min, so an inverted inspector
        // range still yields a valid span.
        float min = Mathf.Max(0.1f, minOrderIntervalSec);
        float max = Mathf.Max(min, maxOrderIntervalSec);
        return UnityEngine.Random.Range(min, max);
    }

    private float SampleInitialInterval()
    {
        // Scales the normal range for the first order. With the defaults, 2–5 s times 0.6 gives a
        // draw between 1.2 and 3.0 s, with each end floored at 0.1 s.
        float multiplier = Mathf.Clamp(firstOrderIntervalMultiplier, 0.1f, 1f);
        float minInitial = Mathf.Max(0.1f, minOrderIntervalSec * multiplier);
        float maxInitial = Mathf.Max(minInitial, maxOrderIntervalSec * multiplier);
        return UnityEngine.Random.Range(minInitial, maxInitial);
    }

    private void SetOrderSprite(bool visible)
    {
        orderSprite.enabled = visible;
    }

    private void ResetStateForNewCycle()
    {
        HasOrder = false;
        RemainingTimeout = 0f;
        orderTimer = 0f;
        nextOrderInterval = SampleInitialInterval();
        blinkTimer = 0f;
        blinkVisible = true;
        SetOrderSprite(false);
        // Also hides the hint sprite, which callers of SetLv3HintVisible may have turned on.
        SetLv3HintVisible(false);
    }
}
