/*
 * Shows the order cancel allowance as a row of icons cloned from a prefab, one per allowed cancel.
 * As the driver's count changes, each icon's sprite swaps between the prefab's own sprite and a
 * canceled sprite. Init builds the row once from the driver's maximum, subscribes to count and
 * flow changes, and applies the current count. When showOnlyInGame is set, the GameObject is
 * hidden outside the in-game flow.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ZalroFen;
public sealed class OrderCancelCountUI : MonoBehaviour, IInitializable
{
    [Header("必須")]
    [SerializeField] private GameDriver driver;

    [Header("アイコン生成")]
    [SerializeField] private GameObject iconPrefab;  // 既存の完成済みアイコン（Image を含む）
    [SerializeField] private Transform iconRoot;     // 親（色はこのコンポーネントで変更しない）
    [SerializeField] private Sprite canceledIconSprite;

    [Header("表示設定")]
    [SerializeField] private bool showOnlyInGame = true;

    /// <summary>
    /// Parallel to iconImages: entry i of both lists belongs to the same clone.
    /// </summary>
    private readonly List<GameObject> remainingIcons = new List<GameObject>();
    private readonly List<Image> iconImages = new List<Image>();
    private Sprite activeIconSprite;

    public void Init()
    {
        // Without a driver or a prefab nothing is built or subscribed, so later count changes are
        // not shown.
        if (driver == null) return;
        if (iconPrefab == null) return;

        CacheSprites();
        // The icon count is fixed here; later max values passed to Apply only clamp and never add
        // or remove icons.
        RebuildIcons(driver.MaxOrderCancelCount);

        // Removing before adding keeps a repeated Init from registering the handler twice.
        driver.OrderCancelCountChanged -= OnOrderCancelCountChanged;
        driver.OrderCancelCountChanged += OnOrderCancelCountChanged;
        driver.FlowRequested -= OnFlowRequested;
        driver.FlowRequested += OnFlowRequested;

        Apply(driver.CurrentOrderCancelCount, driver.MaxOrderCancelCount);
    }

    private void OnDestroy()
    {
        if (driver != null)
        {
            driver.OrderCancelCountChanged -= OnOrderCancelCountChanged;
            driver.FlowRequested -= OnFlowRequested;
        }
        ClearIcons();
    }

    private void OnOrderCancelCountChanged(int current, int max)
    {
        Apply(current, max);
    }

    private void OnFlowRequested(GameDriver.GameFlowRequest req)
    {
        if (!showOnlyInGame) return;
        // Deactivates the whole object, including this component, for any flow request other than
        // InGame.
        gameObject.SetActive(req == GameDriver.GameFlowRequest.InGame);
    }

    private void Apply(int current, int max)
    {
        // The first current icons show the canceled sprite. For max 3 and current 1, icon 0 is
        // canceled and icons 1 and 2 keep the prefab sprite; current 5 clamps to 3, so all three
        // are canceled.
        int firstCanceledIndex = Mathf.Clamp(current, 0, max);

        if (remainingIcons == null || remainingIcons.Count == 0) return;

        for (int i = 0; i < remainingIcons.Count; i++)
        {
            GameObject icon = remainingIcons[i];
            if (icon == null) continue;

            // 生成したやつが非表示になっていたら戻す
            icon.SetActive(true);

            Image img = (i < iconImages.Count) ? iconImages[i] : null;
            if (img == null) continue;

            // 色は触らない（完成済みアイコンを使う）
            img.sprite = (i < firstCanceledIndex) ? canceledIconSprite : activeIconSprite;
        }
    }

    private void CacheSprites()
    {
        // 完成済みアイコンのスプライトを拾って、通常アイコンとして使う
        if (activeIconSprite != null) return;

        // The prefab sprite is read only while none is cached, so later Init calls keep the first
        // value.
        var baseImage = iconPrefab.GetComponent<Image>();
        if (baseImage != null)
        {
            activeIconSprite = baseImage.sprite;
        }
    }

    private void RebuildIcons(int count)
    {
        ClearIcons();

        // Falls back to this object's own transform when no root is set.
        Transform parent = (iconRoot != null) ? iconRoot : transform;

        int n = Mathf.Max(0, count);
        for (int i = 0; i < n; i++)
        {
            GameObject icon = Instantiate(iconPrefab, parent);
            remainingIcons.Add(icon);
            iconImages.Add(icon != null ? icon.GetComponent<Image>() : null);
        }
    }

    private void ClearIcons()
    {
        for (int i = 0; i < remainingIcons.Count; i++)
        {
            GameObject icon = remainingIcons[i];
            if (icon == null) continue;

            // Destroy is deferred and meant for play mode, so edit-mode teardown uses
            // DestroyImmediate.
            if (Application.isPlaying) Destroy(icon);
            else DestroyImmediate(icon);
        }

        remainingIcons.Clear();
        iconImages.Clear();
    }
}
