/*
 * Holds a reactive flag that marks the player as busy. SetBusy writes only on a real change, and
 * Init clears the flag.
 */
using R3;
using UnityEngine;

public sealed class PlayerBusyModel : MonoBehaviour, IInitializable
{
    private readonly ReactiveProperty<bool> isBusy = new(false);

    public bool IsBusy => isBusy.Value;
    public ReadOnlyReactiveProperty<bool> IsBusyRP => isBusy;

    public void Init()
    {
        SetBusy(false);
    }

    public void SetBusy(bool busy)
    {
        if (isBusy.Value == busy) return;
        isBusy.Value = busy;
    }

    private void OnDestroy()
    {
        isBusy?.Dispose();
    }
}
