/*
 * Keeps the animator's "Water" bool in step with whether the player is carrying water. Init
 * applies the current value and then follows change events.
 */
using UnityEngine;

public sealed class PlayerWaterAnimator : MonoBehaviour, IInitializable
{
    [Header("必須")]
    [SerializeField] private PlayerCarryWater carryWater;
    [SerializeField] private Animator animator;

    private int waterParamHash;

    public void Init()
    {
        waterParamHash = Animator.StringToHash("Water");

        Apply(carryWater.HasWater);

        // Removing the handler before adding it prevents a duplicate subscription if Init runs
        // again.
        carryWater.HasWaterChanged -= OnHasWaterChanged;
        carryWater.HasWaterChanged += OnHasWaterChanged;
    }

    private void OnDestroy()
    {
        if (carryWater != null)
        {
            carryWater.HasWaterChanged -= OnHasWaterChanged;
        }
    }

    private void OnHasWaterChanged(bool hasWater)
    {
        Apply(hasWater);
    }

    private void Apply(bool hasWater)
    {
        animator.SetBool(waterParamHash, hasWater);
    }
}
