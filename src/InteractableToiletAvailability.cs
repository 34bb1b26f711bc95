/*
 * Decides whether the player may enter the toilet: the pee gauge must be at or above
 * minUrgeToEnter, the player must not be busy, and the level-4 rule must not block entry. Init
 * subscribes to whichever sources are assigned and evaluates once.
 */
using System;
using R3;
using UnityEngine;

// トイレに入ってもいいかを提供する
public sealed class InteractableToiletAvailability : MonoBehaviour, IInitializable, IInteractableCondition
{
    [Header("必須")]
    [SerializeField] private PeeGaugeModel peeGauge;

    [SerializeField] private PlayerBusyModel busy;

    [SerializeField] private PlayerToiletInteractor toiletInteractor;

    [Header("条件")]
    [SerializeField, Min(0f)] private float minUrgeToEnter = 60f;

    private readonly ReactiveProperty<bool> satisfied = new(false);

    public bool IsSatisfied => satisfied.Value;

    public ReadOnlyReactiveProperty<bool> IsSatisfiedRP => satisfied;

    private CompositeDisposable disposables; // 購読解除用

    public void Init()
    {
        // Disposing the previous set first lets Init run again without stacking duplicate
        // subscriptions.
        disposables?.Dispose();
        disposables = new CompositeDisposable();

        // 尿意が変わったら再評価
        if (peeGauge != null)
        {
            peeGauge.Current
                .Subscribe(_ => Reevaluate())
                .AddTo(disposables);
        }

        // 自分が忙しくなったら再評価
        if (busy != null)
        {
            busy.IsBusyRP
                .DistinctUntilChanged()
                .Subscribe(_ => Reevaluate())
                .AddTo(disposables);
        }

        // レベル4ルールでブロックされる状態も即時反映する
        if (toiletInteractor != null)
        {
            toiletInteractor.IsBlockedByHypnosisLevel4RuleRP
                .DistinctUntilChanged()
                .Subscribe(_ => Reevaluate())
                .AddTo(disposables);
        }

        Reevaluate();
    }

    private void OnDestroy()
    {
        disposables?.Dispose();
        disposables = null;
    }

    private void Reevaluate()
    {
        // The gauge and busy model are required, and either missing gives false. A missing
        // toiletInteractor counts as not blocked. With minUrgeToEnter 60, a gauge of 59.9 gives
        // false and 60 gives true when the player is idle and not blocked.
        satisfied.Value =
            peeGauge != null &&
            busy != null &&
            !busy.IsBusy &&
            peeGauge.Value >= minUrgeToEnter &&
            (toiletInteractor == null || !toiletInteractor.IsBlockedByHypnosisLevel4Rule);
    }
}
