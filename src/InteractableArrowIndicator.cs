/*
 * Shows or hides a sprite to mirror an IInteractableCondition taken from a serialized component.
 * Init casts the component, applies the current state, then follows changes until the object is
 * destroyed.
 */
using UnityEngine;
using R3;

// 矢印の表示/非表示だけを担当する
public sealed class InteractableArrowIndicator : MonoBehaviour, IInitializable
{
    [Header("必須")]
    [SerializeField] private SpriteRenderer sprite;

    [Header("条件（状態のみ）")]
    [Tooltip("矢印表示に使う IInteractableCondition（Availability など）")]
    [SerializeField] private MonoBehaviour conditionComponent;

    private IInteractableCondition condition;
    private CompositeDisposable disposables;

    public void Init()
    {
        condition = conditionComponent as IInteractableCondition;
        // On a failed cast the sprite is hidden and nothing is subscribed, so disposables stays
        // null, which OnDestroy tolerates.
        if (condition == null)
        {
            Debug.LogError($"{name}: conditionComponent が IInteractableCondition を実装していない", this);
            sprite.enabled = false;
            return;
        }

        disposables = new CompositeDisposable();

        // 初期反映（購読より先にやっておくと、最初のチラつきが減る）
        sprite.enabled = condition.IsSatisfied;

        // 変更に追従して表示/非表示
        condition.IsSatisfiedRP
            .DistinctUntilChanged()
            .Subscribe(v => sprite.enabled = v)
            .AddTo(disposables);
    }

    private void OnDestroy()
    {
        disposables?.Dispose();
        disposables = null;
    }
}
