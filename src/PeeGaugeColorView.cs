/*
 * Tints the gauge image between minColor and maxColor by the gauge's fill fraction, updating
 * whenever the gauge value changes.
 */
using R3;
using UnityEngine;
using UnityEngine.UI;
public sealed class PeeGaugeColorView : MonoBehaviour, IInitializable
{
    [Header("対象")]
    [SerializeField] private PeeGaugeModel peeGauge;
    [SerializeField] private Image gaugeImage;

    [Header("色設定")]
    [SerializeField] private Color minColor = new Color32(255, 239, 198, 255);
    [SerializeField] private Color maxColor = new Color32(225, 177, 97, 255);

    private CompositeDisposable disposables;

    public void Init()
    {
        disposables = new CompositeDisposable();
        // The value is divided by Max and clamped to 0..1 before lerping. R3's ReactiveProperty
        // sends its current value on subscribe, so the color is also set during Init.
        peeGauge.Current
            .Select(v => Mathf.Clamp01(v / peeGauge.Max))
            .Subscribe(UpdateColor)
            .AddTo(disposables);
    }

    private void OnDestroy()
    {
        disposables?.Dispose();
        disposables = null;
    }

    private void UpdateColor(float normalized)
    {
        gaugeImage.color = Color.Lerp(minColor, maxColor, normalized);
    }
}
