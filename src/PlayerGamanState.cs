/*
 * Derives a gaman flag from the pee gauge with hysteresis and exposes it as a reactive property.
 */
using R3;
using UnityEngine;

public sealed class PlayerGamanState : MonoBehaviour, IInitializable
{
    private const int HypnosisLevelNoGaman = 6;

    [Header("閾値")]
    [SerializeField] private float gamanOnThreshold = 80f;
    /// <summary>
    /// The gap between the thresholds stops flicker. With 80 and 79, a value of 80 turns the flag
    /// on, 79.5 keeps it on, and 79 turns it off.
    /// </summary>
    [SerializeField] private float gamanOffThreshold = 79f;

    [Header("必須")]
    [SerializeField] private PeeGaugeModel peeGauge;

    private readonly ReactiveProperty<bool> isGaman = new(false);
    private CompositeDisposable disposable;

    public bool IsGaman => isGaman.Value;
    public ReadOnlyReactiveProperty<bool> IsGamanRP => isGaman;

    public void Init()
    {
        disposable?.Dispose();
        disposable = new CompositeDisposable();

        // A missing gauge is evaluated as 0, which leaves the flag off, and no subscription is
        // made.
        EvaluateAndApply(peeGauge != null ? peeGauge.Value : 0f);

        if (peeGauge == null) return;

        peeGauge.Current
            .Subscribe(EvaluateAndApply)
            .AddTo(disposable);
    }

    private void OnDestroy()
    {
        disposable?.Dispose();
        isGaman?.Dispose();
    }

    private void EvaluateAndApply(float value)
    {
        // At level 6 the flag is forced false on every update, regardless of the gauge.
        if (DataManager.PlayData.level == HypnosisLevelNoGaman)
        {
            isGaman.Value = false;
            return;
        }

        if (!isGaman.Value && value >= gamanOnThreshold)
        {
            isGaman.Value = true;
            return;
        }

        if (isGaman.Value && value <= gamanOffThreshold)
        {
            isGaman.Value = false;
            return;
        }
    }
}
