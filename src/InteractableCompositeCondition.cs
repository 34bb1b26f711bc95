/*
 * Folds several state conditions and one range condition into a single reactive canInteract flag.
 * Init converts the components, subscribes to each condition and to the range, then evaluates
 * once. Any change from any source recomputes the whole flag.
 */
using R3;
using System;
using System.Linq;
using UnityEngine;

public sealed class InteractableCompositeCondition : MonoBehaviour, IInitializable
{
    [Header("条件（状態・ルール）")]
    [Tooltip("距離を除いた『状態条件』のみを指定する")]
    [SerializeField] private MonoBehaviour[] conditionComponents;

    [Header("範囲（距離）")]
    [SerializeField] private InteractableRangeCondition2D range;

    private IInteractableCondition[] conditions;
    private readonly ReactiveProperty<bool> canInteract = new(false);
    private CompositeDisposable disposables;

    public bool CanInteract => canInteract.Value;

    public ReadOnlyReactiveProperty<bool> CanInteractRP => canInteract;

    public void Init()
    {
        conditions = conditionComponents
            .Select(c => c as IInteractableCondition)
            .ToArray();

        // A component that does not implement the interface makes Init stop before subscribing, so
        // CanInteract stays false.
        if (conditions.Any(c => c == null))
        {
            Debug.LogError($"{name}: IInteractableCondition を実装していないものが混ざっている", this);
            return;
        }

        disposables = new CompositeDisposable();

        foreach (var c in conditions)
        {
            // 条件が変わったら即再評価
            c.IsSatisfiedRP
                .Subscribe(_ => Reevaluate())
                .AddTo(disposables);
        }

        // 範囲が変わっても再評価
        range.IsInRangeRP
            .Subscribe(_ => Reevaluate())
            .AddTo(disposables);

        Reevaluate();
    }

    private void OnDestroy()
    {
        disposables?.Dispose();
        disposables = null;
    }

    private void Reevaluate()
    {
        // All returns true for an empty array, so with no conditions the range alone decides.
        canInteract.Value =
            conditions.All(c => c.IsSatisfied) &&
            range.IsInRange;
    }
}
