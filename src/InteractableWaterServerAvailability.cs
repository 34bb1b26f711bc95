/*
 * Allows drawing water from the server only while the player carries none, mirroring the carrier's
 * HasWaterChanged event.
 */
using R3;
using UnityEngine;

// ウォーターサーバーから水を汲めるかを判定する
public sealed class InteractableWaterServerAvailability : MonoBehaviour, IInitializable, IInteractableCondition
{
    [Header("必須")]
    [SerializeField] PlayerCarryWater carryWater;

    private readonly ReactiveProperty<bool> satisfied = new(false);
    public bool IsSatisfied => satisfied.Value;
    public ReadOnlyReactiveProperty<bool> IsSatisfiedRP => satisfied;

    public void Init()
    {
        satisfied.Value = !carryWater.HasWater;
        // Removing before adding keeps a single handler if Init runs more than once.
        carryWater.HasWaterChanged -= OnHasWaterChanged;
        carryWater.HasWaterChanged += OnHasWaterChanged;
    }

    private void OnHasWaterChanged(bool hasWater)
    {
        satisfied.Value = !hasWater;
    }

    private void OnDestroy()
    {
        if (carryWater != null)
            carryWater.HasWaterChanged -= OnHasWaterChanged;
    }
}
