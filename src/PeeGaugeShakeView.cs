/*
 * Shakes the gauge's RectTransform once the gauge fill passes startThreshold. The amplitude grows
 * with the fill, and the offset is driven by Perlin noise. Init records the resting position and
 * subscribes to keep the fill fraction current. Each tick either restores that position or offsets
 * it, and OnDestroy puts it back.
 */
using Cysharp.Threading.Tasks;
using R3;
using UnityEngine;
using System.Threading;
public sealed class PeeGaugeShakeView : MonoBehaviour, IInitializable, ITickableAsync
{
    [Header("対象")]
    [SerializeField] private PeeGaugeModel peeGauge;
    [SerializeField] private RectTransform gaugeRect;

    [Header("揺れ設定")]
    [Range(0f, 1f)]
    [SerializeField] private float startThreshold = 0.8f; // 80%以降
    [SerializeField] private float maxShakePixels = 3f;   // 最大揺れ幅
    [SerializeField] private float frequencyHz = 18f;     // 揺れの速さ

    [Header("ピクセルパーフェクト")]
    [SerializeField] private bool snapToIntegerPixels = true;

    private CompositeDisposable disposables;
    /// <summary>
    /// Resting anchored position captured at Init. Each offset is applied to it rather than to the
    /// current position, so the shake never drifts.
    /// </summary>
    private Vector2 basePos;
    private float normalized;

    private float phase;
    private float noiseSeedX;
    private float noiseSeedY;

    public void Init()
    {
        basePos = gaugeRect.anchoredPosition;
        // Separate random seeds make X and Y follow different noise rows.
        noiseSeedX = UnityEngine.Random.Range(0f, 1000f);
        noiseSeedY = UnityEngine.Random.Range(0f, 1000f);

        disposables = new CompositeDisposable();
        peeGauge.Current
            .Select(v => Mathf.Clamp01(v / peeGauge.Max))
            .Subscribe(v => normalized = v)
            .AddTo(disposables);
    }

    private void OnDestroy()
    {
        disposables?.Dispose();
        disposables = null;

        if (gaugeRect != null)
        {
            gaugeRect.anchoredPosition = basePos;
        }
    }

    public UniTask TickAsync(CancellationToken token)
    {
        if (normalized < startThreshold)
        {
            // Resetting phase below the threshold restarts the noise path the next time shaking
            // begins.
            phase = 0f;
            gaugeRect.anchoredPosition = basePos;
            return UniTask.CompletedTask;
        }

        // 0..1 に正規化
        float t = Mathf.InverseLerp(startThreshold, 1f, normalized);

        // 振幅（ピクセル）
        float amp = maxShakePixels * (t * t); // ちょっと加速して後半強めに


        // Amplitude grows with the square of t: for startThreshold 0.8 and a fill of 0.9, t is 0.5
        // and amp is 3 × 0.25 = 0.75 px. Phase advances by frequencyHz units per second along the
        // noise.
        phase += Time.deltaTime * frequencyHz;

        // ランダム性：PerlinNoise を -1..1 に補正して X/Y に使用
        float nx = (Mathf.PerlinNoise(noiseSeedX, phase) - 0.5f) * 2f;
        float ny = (Mathf.PerlinNoise(noiseSeedY, phase) - 0.5f) * 2f;

        // 揺れを適用
        Vector2 offset = new Vector2(nx, ny) * amp;

        Vector2 next = basePos + offset;

        if (snapToIntegerPixels)
        {
            // Rounding keeps the gauge on whole-pixel positions, so offsets smaller than half a
            // pixel can round away to no visible movement.
            next = new Vector2(Mathf.Round(next.x), Mathf.Round(next.y));
        }

        gaugeRect.anchoredPosition = next;
        return UniTask.CompletedTask;
    }
}
