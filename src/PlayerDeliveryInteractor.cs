/*
 * Lets the player hand water to a customer standing in trigger range. Input only sets a request
 * flag. Each TickAsync refreshes CanDeliver and, if a request is pending, tries the delivery.
 * Delivery needs the player not busy, a target with an open order, carried water, and the target's
 * interact condition true. A successful delivery consumes the water, plays the success sound,
 * completes the order and emits OrderCompleted. The trigger callbacks set the current target and
 * keep canInteractWithTarget in sync with that target's condition.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using R3;
using UnityEngine;
using UnityEngine.InputSystem;

public sealed class PlayerDeliveryInteractor : MonoBehaviour, IInitializable, ITickableAsync
{
    [Header("必須参照")]
    [SerializeField] private PlayerCarryWater carryWater;
    [SerializeField] private PlayerBusyModel busy;

    private readonly Subject<Unit> orderCompleted = new();
    private readonly ReactiveProperty<bool> canDeliver = new(false);

    private CustomerOrder currentTarget;
    /// <summary>
    /// Set by input and cleared on the next tick whether or not the delivery succeeds, so a press
    /// is never kept for a later tick.
    /// </summary>
    private bool placeRequested;

    /// <summary>
    /// Mirrors the bound target's CanInteract value; false whenever no target is bound.
    /// </summary>
    private bool canInteractWithTarget;
    private CompositeDisposable targetDisposables;

    public Observable<Unit> OrderCompleted => orderCompleted;
    public ReadOnlyReactiveProperty<bool> CanDeliver => canDeliver;

    public bool IsInFrontOfCustomer => currentTarget != null;
    public CustomerOrder CurrentTarget => currentTarget;

    public void Init()
    {
        placeRequested = false;
        currentTarget = null;
        canInteractWithTarget = false;

        targetDisposables?.Dispose();
        targetDisposables = new CompositeDisposable();

        canDeliver.Value = false;
    }

    public void OnPlace(InputAction.CallbackContext ctx)
    {
        if (!ctx.performed) return;

        // Busy is checked both here and at tick time, so a press made while busy is dropped rather
        // than delayed.
        if (busy.IsBusy)
        {
            return;
        }

        RequestInteract();
    }

    public void RequestInteract()
    {
        if (busy.IsBusy)
        {
            return;
        }

        placeRequested = true;
    }

    public UniTask TickAsync(CancellationToken token)
    {
        if (token.IsCancellationRequested) return UniTask.CompletedTask;

        canDeliver.Value = CanDeliverNow();

        if (placeRequested)
        {
            placeRequested = false;
            TryDeliver();
        }

        return UniTask.CompletedTask;
    }

    private bool CanDeliverNow()
    {
        if (busy.IsBusy) return false;
        if (currentTarget == null) return false;
        if (!currentTarget.HasOrder) return false;
        if (!carryWater.HasWater) return false;
        if (!canInteractWithTarget) return false;
        return true;
    }

    private void TryDeliver()
    {
        if (!CanDeliverNow()) return;

        // Water is consumed before the order completes, so HasWaterChanged listeners see the
        // player empty-handed before Complete runs.
        carryWater.ConsumeWater();
        ZalroFen.SoundManager.PlaySE(ZalroFen.SoundManager.SE.Success);
        currentTarget.Complete();

        orderCompleted.OnNext(Unit.Default);
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        // The condition is searched on the collider's object, then its parents, then its children.
        // The order must sit on the same object as the condition found.
        var cond = other.GetComponent<InteractableCompositeCondition>();
        if (cond == null)
            cond = other.GetComponentInParent<InteractableCompositeCondition>();
        if (cond == null)
            cond = other.GetComponentInChildren<InteractableCompositeCondition>();

        if (cond == null) return;

        var order = cond.GetComponent<CustomerOrder>();
        if (order == null) return;

        // Entering a second customer replaces the target and rebinds to its condition.
        currentTarget = order;
        BindTargetCanInteract(cond);
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        if (currentTarget == null) return;

        var cond = other.GetComponent<InteractableCompositeCondition>();
        if (cond == null)
            cond = other.GetComponentInParent<InteractableCompositeCondition>();
        if (cond == null)
            cond = other.GetComponentInChildren<InteractableCompositeCondition>();

        if (cond == null) return;

        var order = cond.GetComponent<CustomerOrder>();
        if (order == null) return;
        // Leaving a customer other than the current target leaves the target unchanged.
        if (order != currentTarget) return;

        currentTarget = null;
        UnbindTargetCanInteract();
    }

    private void BindTargetCanInteract(InteractableCompositeCondition cond)
    {
        UnbindTargetCanInteract();

        if (cond == null)
        {
            canInteractWithTarget = true;
            return;
        }

        targetDisposables = new CompositeDisposable();
        // The current value is read first; later updates arrive through the distinct-value
        // subscription.
        canInteractWithTarget = cond.CanInteract;

        cond.CanInteractRP.DistinctUntilChanged()
            .Subscribe(v => canInteractWithTarget = v)
            .AddTo(targetDisposables);
    }

    private void UnbindTargetCanInteract()
    {
        targetDisposables?.Dispose();
        targetDisposables = new CompositeDisposable();

        canInteractWithTarget = false;
    }

    private void OnDestroy()
    {
        UnbindTargetCanInteract();
        // Completing the stream before disposal tells subscribers that no more deliveries will
        // come.
        orderCompleted.OnCompleted();
        orderCompleted.Dispose();
        canDeliver?.Dispose();
    }
}
