/*
 * Shows the water image while water is carried and sets the cup Animator's heavy bool once the
 * player has moved without stopping for heavyStartAfterSec. Init hashes the parameter, syncs the
 * image and subscribes to HasWaterChanged. TickAsync adds up moving time each tick and clears the
 * timer and the heavy state when the player is busy or carries no water. When movement stops, it
 * either clears both or only the timer, depending on instantOffOnStop.
 */
using UnityEngine;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;
using System.Threading;

public sealed class WaterCarryUI : MonoBehaviour, IInitializable, ITickableAsync
{
    [Header("必須")]
    [SerializeField] private PlayerCarryWater carryWater;
    [SerializeField] private PlayerMoveAgent2D moveAgent;
    [SerializeField] private PlayerBusyModel busy;
    [SerializeField] private Image waterImage;
    [SerializeField] private Animator cupAnimator;

    [Header("Animatorパラメータ")]
    [SerializeField] private string heavyParamName = "Heavy";

    [Header("Heavy調整")]
    [Tooltip("この秒数以上“連続移動”したら激しく揺らす")]
    [SerializeField, Min(0f)] private float heavyStartAfterSec = 0.6f;

    [Tooltip("移動をやめたら即 Heavy OFF")]
    [SerializeField] private bool instantOffOnStop = true;

    /// <summary>
    /// This is computed in Init, which has to run before any SetHeavy call reaches the Animator.
    /// </summary>
    private int heavyParamHash;

    private float movingContinuousSec;
    private bool isHeavy;

    public void Init()
    {
        heavyParamHash = Animator.StringToHash(heavyParamName);

        movingContinuousSec = 0f;
        isHeavy = false;

        Apply(carryWater.HasWater);
        SetHeavy(false);

        // Removing the handler first keeps a repeated Init from adding it twice.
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

    /// <summary>
    /// With the default 0.6 s and 0.25 s frames, the timer reads 0.25, 0.5 and then 0.75 on the
    /// third moving tick, which turns heavy on.
    /// </summary>
    public UniTask TickAsync(CancellationToken token)
    {
        if (token.IsCancellationRequested)
        {
            return UniTask.CompletedTask;
        }

        if (busy != null && busy.IsBusy)
        {
            ResetHeavy();
            return UniTask.CompletedTask;
        }

        if (!carryWater.HasWater)
        {
            ResetHeavy();
            return UniTask.CompletedTask;
        }

        float dt = Time.deltaTime;

        if (moveAgent != null && moveAgent.IsMoving)
        {
            movingContinuousSec += dt;

            if (!isHeavy && movingContinuousSec >= heavyStartAfterSec)
            {
                SetHeavy(true);
            }
        }
        else
        {
            if (instantOffOnStop)
            {
                ResetHeavy();
            }
            else
            {
                // Only the timer restarts here, so heavy stays on through a stop and also after
                // moving resumes, until the player is busy or the water is gone.
                movingContinuousSec = 0f;
            }
        }

        return UniTask.CompletedTask;
    }

    /// <summary>
    /// Losing water hides the image and clears heavy at once, without waiting for the next tick.
    /// </summary>
    private void OnHasWaterChanged(bool hasWater)
    {
        Apply(hasWater);
        if (hasWater == false)
        {
            ResetHeavy();
        }
    }

    private void Apply(bool hasWater)
    {
        waterImage.enabled = hasWater;
    }

    /// <summary>
    /// The Animator is written only when the value actually changes.
    /// </summary>
    private void SetHeavy(bool value)
    {
        if (isHeavy == value) return;

        isHeavy = value;

        // ★ Animator制御
        cupAnimator.SetBool(heavyParamHash, value);
    }

    private void ResetHeavy()
    {
        movingContinuousSec = 0f;
        SetHeavy(false);
    }
}
