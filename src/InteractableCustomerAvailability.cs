/*
 * Reports whether the player can talk to the customer: only when the order has an order and the
 * player carries water. Init turns the order's three events and the water-changed event into
 * observables that each trigger a re-evaluation, then evaluates once.
 */
using System;
using R3;
using UnityEngine;

// 客との会話ができるかを提供する
public sealed class InteractableCustomerAvailability : MonoBehaviour, IInitializable, IInteractableCondition
{
    [Header("必須")]
    [SerializeField] private CustomerOrder order;

    [SerializeField] private PlayerCarryWater carryWater;

    private readonly ReactiveProperty<bool> satisfied = new(false);
    public bool IsSatisfied => satisfied.Value;
    public ReadOnlyReactiveProperty<bool> IsSatisfiedRP => satisfied;

    private CompositeDisposable disposables; // 購読解除用

    public void Init()
    {
        disposables = new CompositeDisposable();

        // order 側の状態変化で再評価
        Observable.Merge(
            Observable.FromEvent<CustomerOrder>(
                h => order.OnOrdered += h,
                h => order.OnOrdered -= h),
            Observable.FromEvent<CustomerOrder>(
                h => order.OnCompleted += h,
                h => order.OnCompleted -= h),
            Observable.FromEvent<CustomerOrder>(
                h => order.OnTimedOut += h,
                h => order.OnTimedOut -= h)
        )
        .Subscribe(_ => Reevaluate())
        .AddTo(disposables);

        // 水所持が変わったら再評価
        Observable.FromEvent<bool>(
            h => carryWater.HasWaterChanged += h,
            h => carryWater.HasWaterChanged -= h)
        .Subscribe(_ => Reevaluate())
        .AddTo(disposables);

        // The events fire only on change, so the state that exists before Init has to be read here
        // once.
        Reevaluate();
    }

    private void OnDestroy()
    {
        disposables?.Dispose();
        disposables = null;
    }

    private void Reevaluate()
    {
        // nullチェック
        if (!order || !carryWater)
        {
            satisfied.Value = false;
            return;
        }

        // 注文があり、水を持っているならOK
        satisfied.Value = order.HasOrder && carryWater.HasWater;
    }
}
