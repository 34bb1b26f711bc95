/*
 * Shows the timer's remaining fraction as the pixel width of a UI image. Init caches the image's
 * RectTransform and Canvas, then subscribes to GameTimer.Remaining01. Each emitted value becomes a
 * ratio, is clamped to 0..1, is scaled by maxWidth and is passed to SetWidth. SetWidth can convert
 * the width into screen-pixel steps through GetUnitPerPixel, round it, convert it back and write
 * only sizeDelta.x. The subscription lasts until Init runs again or the object is destroyed.
 */
using R3;
using UnityEngine;
using UnityEngine.UI;


/// <summary>
/// 残り時間をバー幅で視覚化する。
/// - width を px で扱う
/// - Pixel Perfect 任意で 1px 単位スナップ
/// - Rounding 任意（floor/ceil/round）
/// GameTimer.Remaining01 を購読して更新
/// </summary>
public sealed class TimerBarUI : MonoBehaviour, IInitializable
{
    /// <summary>
    /// Chooses how SetWidth rounds the pixel count; any value other than Floor or Ceil falls
    /// through to Mathf.Round.
    /// </summary>
    public enum RoundMode
    {
        Nearest,
        Floor,
        Ceil
    }

    [Header("参照")]
    [SerializeField] private GameTimer gameTimer;
    [SerializeField] private Image barImage;

    [Header("設定")]
    [SerializeField, Min(0f)] private float maxWidth = 400f;  // px

    /// <summary>
    /// useRemaining defaults to false, so unless it is set in the Inspector the bar shows elapsed
    /// time (1 - rem01).
    /// </summary>
    [Header("方向")]
    [Tooltip("ON: 残り時間が減るほどバーも減る（おすすめ） / OFF: 経過で増える")]
    [SerializeField] private bool useRemaining;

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
        // barImage must be assigned before Init, because its rectTransform is read before any null
        // check.
        rectTransform = barImage.rectTransform;
        canvas = barImage.canvas;

        // Without a timer no subscription is made, but the RectTransform and Canvas are still
        // cached.
        if (gameTimer == null) return;

        // Disposing the previous set first keeps repeated Init calls from stacking subscriptions.
        disposables?.Dispose();
        disposables = new CompositeDisposable();

        gameTimer.Remaining01
            .Subscribe(rem01 =>
            {
                // useRemaining=true -> rem01，false -> (1 - rem01)
                float ratio = useRemaining ? rem01 : (1f - rem01);
                // Example: with maxWidth 400, rem01 0.25 and useRemaining off, the ratio is 0.75
                // and the target width is 300.
                SetWidth(maxWidth * Mathf.Clamp01(ratio));
            })
            .AddTo(disposables);
    }

    private void OnDestroy()
    {
        disposables?.Dispose();
        disposables = null;
    }

    private void SetWidth(float targetWidth)
    {
        float width = targetWidth;

        // --- Pixel Perfect (任意) ---
        float unitPerPixel = 1f;
        // With snapping off, unitPerPixel stays 1, so rounding snaps to whole local units instead.
        if (usePixelPerfectSnap)
        {
            unitPerPixel = GetUnitPerPixel(rectTransform, canvas);
        }

        // --- Rounding (任意) ---
        if (enableRounding)
        {
            // pxグリッドへ丸める基準値（pixel単位に持っていってから丸める）
            float c = (unitPerPixel > 0f) ? (width / unitPerPixel) : width;

            // Example: width 300.4 with unitPerPixel 0.5 gives c = 600.8, which rounds to 601
            // (Nearest) and becomes 300.5; Floor gives 300 and Ceil gives 300.5.
            float rounded = roundMode switch
            {
                RoundMode.Floor => Mathf.Floor(c),
                RoundMode.Ceil => Mathf.Ceil(c),
                _ => Mathf.Round(c),
            };

            width = rounded * unitPerPixel;
        }

        // 横幅のみ操作
        Vector2 size = rectTransform.sizeDelta;
        size.x = width;
        rectTransform.sizeDelta = size;
    }

    /// <summary>
    /// Canvas の見た目(PixelAdjustRect) を踏まえて、RectT の widthを「1px単位」に合わせるための係数を返す。
    /// </summary>
    private static float GetUnitPerPixel(RectTransform rt, Canvas canvas)
    {
        // Falling back to 1 makes the rounding work in whole local units.
        if (rt == null || canvas == null) return 1f;

        // PixelAdjustRect は「見た目的なRect」を返す（sizeDelta とは違う。Anchorから計算と調節がされるけど、それもsizeDeltaから生まれる値なので、厳密には違う）
        Rect pixelRect = RectTransformUtility.PixelAdjustRect(rt, canvas);

        float rectWidth = rt.rect.width; // local単位の幅（= sizeDelta.x と同等扱い）
        // Also guards the division. A bar that currently has zero width falls back to 1, so the
        // first width set after zero is rounded in local units.
        if (pixelRect.width <= 0f || rectWidth <= 0f) return 1f;

        // 1px = rectWidth / (pixelRect.width × scaleFactor)（pixelRect は local 単位、scaleFactor で画面ピクセルに直す）
        return rectWidth / (pixelRect.width * canvas.scaleFactor);
    }
}
