/*
 * Tracks whether the player carries water and raises HasWaterChanged only when the value actually
 * flips.
 */
using System;
using UnityEngine;

public sealed class PlayerCarryWater : MonoBehaviour, IInitializable, IResettable
{
    [Header("初期設定")]
    [SerializeField] private bool initialHasWater = true;

    /// <summary>
    /// Starts false and takes initialHasWater only when ResetForNewGame runs; Init leaves it
    /// untouched.
    /// </summary>
    public bool HasWater { get; private set; }

    public event Action<bool> HasWaterChanged;

    public void Init()
    {
    }

    public void ResetForNewGame()
    {
        SetHasWater(initialHasWater, notify: true);
    }

    public void GiveWater()
    {
        if (HasWater) return;
        SetHasWater(true, notify: true);
    }

    public void ConsumeWater()
    {
        if (!HasWater) return;
        SetHasWater(false, notify: true);
    }

    private void SetHasWater(bool value, bool notify)
    {
        if (HasWater == value) return;

        HasWater = value;

        if (notify)
        {
            HasWaterChanged?.Invoke(HasWater);
        }
    }
}
