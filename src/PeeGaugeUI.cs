/*
 * Scales a UI image's height to show how full a pee gauge model is. Init caches the image's
 * RectTransform and Canvas, draws the current value once, then redraws for every value the model's
 * Current stream pushes. Each value becomes a 0–1 ratio of the model's Max, then a height up to
 * maxHeight, which can be snapped to whole screen pixels before it is written to sizeDelta.y.
 */
using R3;
using UnityEngine;
using UnityEngine.UI;

public sealed class PeeGaugeUI : MonoBehaviour, IInitializable
{
    public enum RoundMode
    {
        Nearest,
        Floor,
        Ceil,
    }

    [Header("モデル / ビュー")]
    [SerializeField] private PeeGaugeModel peeGauge;
    [SerializeField] private Image fillImage;

    [Header("塗りつぶし設定")]
    [SerializeField, Min(0f)] private float maxHeight = 120f;

    [Header("Pixel Perfect (任意)")]
    [SerializeField] private bool usePixelPerfectSnap = true;

    [Header("Rounding (任意)")]
    [SerializeField] private bool enableRounding = true;
    [SerializeField] private RoundMode roundMode = RoundMode.Nearest;

    private RectTransform rectTransform;
    private Canvas canvas;
    private CompositeDisposable disposables;

    public void Init()
    {
        rectTransform = fillImage.rectTransform;
        canvas = fillImage.canvas;

        disposables = new CompositeDisposable();

        ApplyValue(peeGauge.Value);

        peeGauge.Current
            .Subscribe(ApplyValue)
            .AddTo(disposables);
    }

    private void OnDestroy()
    {
        disposables?.Dispose();
        disposables = null;
    }

    private void ApplyValue(float currentValue)
    {
        // A non-positive Max shows a full bar instead of dividing by zero. Otherwise, with Max
        // 100, value 25 and maxHeight 120, the ratio is 0.25 and the height is 30.
        float ratio = peeGauge.Max <= 0f ? 1f : Mathf.Clamp01(currentValue / peeGauge.Max);
        SetHeight(maxHeight * ratio);
    }

    private void SetHeight(float targetHeight)
    {
        float desiredHeight = targetHeight;

        // With snapping off this stays 1, so rounding works in whole canvas units.
        float unitPerPixelY = 1f;
        if (usePixelPerfectSnap)
        {
            unitPerPixelY = GetUnitPerPixelY(rectTransform, canvas);
        }

        if (enableRounding)
        {
            // The height is turned into a pixel count, rounded, and turned back. With 0.5 units
            // per pixel, 30.3 gives a step of 60.6, Nearest rounds it to 61, and the height
            // becomes 30.5.
            float step = unitPerPixelY > 0f ? (desiredHeight / unitPerPixelY) : desiredHeight;

            float rounded = roundMode switch
            {
                RoundMode.Floor => Mathf.Floor(step),
                RoundMode.Ceil => Mathf.Ceil(step),
                _ => Mathf.Round(step),
            };

            desiredHeight = rounded * unitPerPixelY;
        }

        Vector2 size = rectTransform.sizeDelta;
        size.y = desiredHeight;
        rectTransform.sizeDelta = size;
    }

    private static float GetUnitPerPixelY(RectTransform rt, Canvas canvas)
    {
        if (rt == null || canvas == null) return 1f;

        Rect pixelAdjusted = RectTransformUtility.PixelAdjustRect(rt, canvas);
        float unitRectHeight = rt.rect.height;

        // Falls back to 1 unit per pixel while the rect has no height, for instance while the bar
        // is at zero.
        if (pixelAdjusted.height <= 0f || unitRectHeight <= 0f) return 1f;

        // The adjusted rect is in local units; the canvas scale factor turns its height into
        // screen pixels.
        return unitRectHeight / (pixelAdjusted.height * canvas.scaleFactor);
    }
}
