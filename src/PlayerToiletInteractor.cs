/*
 * Lets the player use a toilet zone. Trigger callbacks track the toilet interactable in reach,
 * input only sets a request flag, and TickAsync consumes that flag. If the zone allows it,
 * TickAsync starts a timed session that drains the pee gauge, shows fadeImage and marks the player
 * busy until the duration elapses. At hypnosis level 4 the toilet is blocked while a customer
 * order is active or during a cooldown after an order is canceled, and a running session is cut
 * short when an order appears. At level 6, interacting asks the driver to end the game. Init must
 * run before ticking, because it wires the subscriptions that OnDestroy later disposes.
 */
using R3;
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using ZalroFen;

public sealed class PlayerToiletInteractor : MonoBehaviour, IInitializable, ITickableAsync
{
    [Header("必須")]
    [SerializeField] private GameDriver driver;
    [SerializeField] private PeeGaugeModel peeGauge;
    [SerializeField] private Image fadeImage;
    [SerializeField] private PlayerBusyModel busy;
    [SerializeField] private CustomerOrderManager customerOrderManager;
    [SerializeField] private MessageAction hypnosisLevel4ToiletCanceledMessage;

    [Header("放尿設定")]
    [Min(0.1f)]
    [SerializeField] private float peeDurationSec = 3f;
    [Min(0f)]
    [SerializeField] private float peeRatePerSec = 20f;

    [Header("催眠Lv4")]
    [Min(0f)]
    [SerializeField] private float noToiletAfterOrderCanceledSec = 10f;

    /// <summary>
    /// Set only for an interactable that also carries a ToiletZone component.
    /// </summary>
    private InteractableCompositeCondition currentInteractable;
    /// <summary>
    /// Set by input and consumed on the next tick, so the press is handled in tick order.
    /// </summary>
    private bool interactRequested;
    private State state = State.Idle;
    private float peeingTimer;
    /// <summary>
    /// Seconds left of the level-4 cooldown that follows a canceled order. TickAsync counts it down
    /// to 0.
    /// </summary>
    private float noToiletTimer;
    private IDisposable orderCanceledSubscription;
    private IDisposable activeOrderSubscription;
    /// <summary>
    /// Recomputed by RefreshLv4BlockState from the current level, the active orders and
    /// noToiletTimer.
    /// </summary>
    private readonly ReactiveProperty<bool> isBlockedByHypnosisLevel4Rule = new(false);

    public event Action ToiletStarted;

    public bool IsBlockedByHypnosisLevel4Rule => isBlockedByHypnosisLevel4Rule.Value;
    /// <summary>
    /// The block flag itself, read-only to its readers.
    /// </summary>
    public ReadOnlyReactiveProperty<bool> IsBlockedByHypnosisLevel4RuleRP => isBlockedByHypnosisLevel4Rule;

    private const int HypnosisLevelNoToiletWhenOrder = 4;
    private const int HypnosisLevelGameOverOnToilet = 6;

    public void Init()
    {
        currentInteractable = null;
        interactRequested = false;
        state = State.Idle;
        peeingTimer = 0f;
        noToiletTimer = 0f;
        RefreshLv4BlockState();

        fadeImage.enabled = false;
        busy.SetBusy(false);

        // Removing the handler before adding it keeps repeated Init calls from subscribing twice.
        driver.GameEnded -= OnGameEnded;
        driver.GameEnded += OnGameEnded;

        // Old subscriptions are disposed first so that a re-Init does not stack handlers.
        orderCanceledSubscription?.Dispose();
        activeOrderSubscription?.Dispose();
        if (customerOrderManager != null)
        {
            orderCanceledSubscription = customerOrderManager.OrderCanceled.Subscribe(_ =>
            {
                if (DataManager.PlayData.level != HypnosisLevelNoToiletWhenOrder) return;
                // Taking the maximum never shortens a longer remaining cooldown. Example: with 4 s
                // left and a setting of 10, the timer becomes 10.
                noToiletTimer = Mathf.Max(noToiletTimer, noToiletAfterOrderCanceledSec);
                RefreshLv4BlockState();
            });
            // The handler runs only when the active-order flag actually changes.
            activeOrderSubscription = customerOrderManager.HasAnyActiveOrderRP
                .DistinctUntilChanged()
                .Subscribe(_ => RefreshLv4BlockState());
        }
        RefreshLv4BlockState();
    }

    private void OnDestroy()
    {
        if (driver != null)
        {
            driver.GameEnded -= OnGameEnded;
        }

        orderCanceledSubscription?.Dispose();
        activeOrderSubscription?.Dispose();
        orderCanceledSubscription = null;
        activeOrderSubscription = null;
        isBlockedByHypnosisLevel4Rule?.Dispose();
    }

    public void OnInteract(InputAction.CallbackContext ctx)
    {
        // Only the performed phase counts, so a single press triggers one request.
        if (!ctx.performed)
            return;

        RequestInteract();
    }

    public void RequestInteract()
    {
        interactRequested = true;
    }

    public UniTask TickAsync(CancellationToken token)
    {
        if (token.IsCancellationRequested)
            return UniTask.CompletedTask;

        float dt = Time.deltaTime;
        // Falls back to 1/60 when deltaTime is 0, for example when the time scale is 0, so the
        // timers and the gauge still advance.
        if (dt <= 0f) dt = 1f / 60f;

        if (noToiletTimer > 0f)
        {
            noToiletTimer = Mathf.Max(0f, noToiletTimer - dt);
        }

        // Refreshed every tick so that the end of the cooldown lifts the block.
        RefreshLv4BlockState();

        if (interactRequested)
        {
            // The request is dropped even when the checks below fail, so a press made outside a
            // zone is not kept for later.
            interactRequested = false;

            if (state == State.Idle &&
                currentInteractable != null &&
                currentInteractable.CanInteract &&
                !IsBlockedByHypnosisLevel4Rule)
            {
                // At level 6, using the toilet ends the game instead of starting a session.
                if (DataManager.PlayData.level == HypnosisLevelGameOverOnToilet)
                {
                    driver.RequestGameEnd(GameDriver.GameEndReason.HypnosisLevel6Toilet);
                    return UniTask.CompletedTask;
                }

                StartPeeing();
            }
        }

        // Only an active order cancels a running session. The cooldown timer alone blocks new
        // starts.
        if (state == State.Peeing && ShouldCancelToiletByLv4Rule())
        {
            EndPeeing(canceledByLv4Order: true);
            return UniTask.CompletedTask;
        }

        if (state == State.Peeing)
        {
            TickPeeing(dt);
        }

        return UniTask.CompletedTask;
    }

    private void StartPeeing()
    {
        // Listeners are notified before the state changes.
        ToiletStarted?.Invoke();

        SoundManager.PlaySE(SoundManager.SE.Door_Close);
        SoundManager.PlaySE(SoundManager.SE.Osikko);
        state = State.Peeing;
        peeingTimer = 0f;

        // EndPeeing and OnGameEnded undo both of these.
        fadeImage.enabled = true;
        busy.SetBusy(true);
    }

    private void TickPeeing(float dt)
    {
        peeingTimer += dt;

        // With a rate of 0 the gauge is untouched, but the session still lasts peeDurationSec.
        // With the defaults, 3 s at 20/s removes about 60.
        if (peeRatePerSec > 0)
        {
            peeGauge.Add(-peeRatePerSec * dt);
        }

        // peeingTimer counts up from 0, so with the default 3 s the session ends on the first tick
        // at or past 3 s.
        if (peeingTimer >= peeDurationSec)
        {
            EndPeeing();
        }
    }

    private void EndPeeing(bool canceledByLv4Order = false)
    {
        SoundManager.StopSE(SoundManager.SE.Osikko);
        state = State.Idle;
        peeingTimer = 0f;

        fadeImage.enabled = false;
        busy.SetBusy(false);
        if (canceledByLv4Order)
        {
            // The message appears only when an order cut the session short.
            hypnosisLevel4ToiletCanceledMessage?.Show();
        }
    }

    /// <summary>
    /// Also clears the cooldown, so it does not carry into the next game.
    /// </summary>
    private void OnGameEnded(GameDriver.GameEndReason reason)
    {
        // ゲーム終了時は放尿演出・入力・移動を確実に解除する
        SoundManager.StopSE(SoundManager.SE.Osikko);
        fadeImage.enabled = false;
        busy.SetBusy(false);
        state = State.Idle;
        peeingTimer = 0f;
        interactRequested = false;
        noToiletTimer = 0f;
        RefreshLv4BlockState();
    }

    private bool ShouldCancelToiletByLv4Rule()
    {
        // Unlike EvaluateLv4BlockRule, this check ignores the cooldown timer.
        return DataManager.PlayData.level == HypnosisLevelNoToiletWhenOrder && HasAnyCustomerOrder();
    }

    private bool EvaluateLv4BlockRule()
    {
        if (DataManager.PlayData.level != HypnosisLevelNoToiletWhenOrder)
        {
            return false;
        }

        bool hasOrder = customerOrderManager != null && customerOrderManager.HasAnyActiveOrder;
        bool inRetryCooldown = noToiletTimer > 0f;
        // Example: at level 4 with no order and 2 s of cooldown left, the result is true. When the
        // timer reaches 0, the result is false again.
        return hasOrder || inRetryCooldown;
    }

    private void RefreshLv4BlockState()
    {
        isBlockedByHypnosisLevel4Rule.Value = EvaluateLv4BlockRule();
    }

    private bool HasAnyCustomerOrder()
    {
        return customerOrderManager != null && customerOrderManager.HasAnyActiveOrder;
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        // The search order is the collider itself, then its parents, then its children.
        var ic = other.GetComponent<InteractableCompositeCondition>();
        if (ic == null)
            ic = other.GetComponentInParent<InteractableCompositeCondition>();
        if (ic == null)
            ic = other.GetComponentInChildren<InteractableCompositeCondition>();

        if (ic == null)
            return;

        // Interactables without a ToiletZone are ignored, so other zones never replace the toilet.
        var tz = ic.GetComponent<ToiletZone>();
        if (tz == null)
            return;

        currentInteractable = ic;
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        var ic = other.GetComponent<InteractableCompositeCondition>();
        if (ic == null)
            ic = other.GetComponentInParent<InteractableCompositeCondition>();
        if (ic == null)
            ic = other.GetComponentInChildren<InteractableCompositeCondition>();

        if (ic == null)
            return;

        var tz = ic.GetComponent<ToiletZone>();
        if (tz == null)
            return;

        // Leaving some other toilet zone does not clear the one still in reach.
        if (ic == currentInteractable)
            currentInteractable = null;
    }

    private enum State
    {
        Idle,
        Peeing,
    }
}
