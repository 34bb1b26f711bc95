/*
 * Tracks whether something is inside this object's 2D trigger collider, exposed as a reactive flag
 * that Init resets to false.
 */
using R3;
using UnityEngine;

[RequireComponent(typeof(Collider2D))]
public sealed class InteractableRangeCondition2D : MonoBehaviour, IInitializable
{
    private readonly ReactiveProperty<bool> inRange = new(false);

    public bool IsInRange => inRange.Value;
    public ReadOnlyReactiveProperty<bool> IsInRangeRP => inRange;

    public void Init()
    {
        inRange.Value = false;
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        // Entry of any collider sets the flag; no layer or tag is checked.
        inRange.Value = true;
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        inRange.Value = false;
    }
}
