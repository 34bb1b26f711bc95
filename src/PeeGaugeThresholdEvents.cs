/*
 * Fires each configured UnityEvent when the gauge fill fraction rises across its threshold, and
 * can rearm it when the fill falls back below. Init clamps thresholds, seeds the previous fraction
 * and each event's active flag from the current gauge value, then subscribes to gauge changes.
 * Each change compares the previous and new fraction for every event. At level 6 no event fires,
 * and all active flags are kept cleared.
 */
using R3;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
public sealed class PeeGaugeThresholdEvents : MonoBehaviour, IInitializable
{
    private const int HypnosisLevelDisableUrgeThresholdEvents = 6;

    [Serializable]
    public sealed class ThresholdEvent
    {
        public string name;

        [Range(0f, 1f)]
        public float threshold = 0.7f; // 70%
        public UnityEvent onEnter;

        public bool resetWhenBelow = true;

        // 実行時のみ
        [NonSerialized] public bool isActive;
    }

    [Header("参照")]
    [SerializeField] private PeeGaugeModel peeGauge;

    [Header("閾値イベント")]
    [SerializeField] private List<ThresholdEvent> events = new List<ThresholdEvent>();
    [Header("初期化時の挙動")]
    [Tooltip("初期化時点ですでに閾値を超えている場合、onEnter を発火する")]
    [SerializeField] private bool fireOnInitIfAlreadyExceeded = false;

    private float currentNormalized;
    private CompositeDisposable disposables;

    /// <summary>
    /// Names of the currently active events, with unnamed ones shown by index, as in (idx:2).
    /// </summary>
    private List<string> ActiveEvents
    {
        get
        {
            var result = new List<string>();
            for (int i = 0; i < events.Count; i++)
            {
                if (!events[i].isActive) continue;
                result.Add(string.IsNullOrEmpty(events[i].name) ? $"(idx:{i})" : events[i].name);
            }
            return result;
        }
    }

    public void Init()
    {
        for (int i = 0; i < events.Count; i++)
        {
            events[i].threshold = Mathf.Clamp01(events[i].threshold);
        }

        disposables?.Dispose();
        disposables = new CompositeDisposable();

        // 初期状態を保存
        prevNormalized = Normalize(peeGauge.Value);
        currentNormalized = prevNormalized;

        // レベル6: 尿意閾値イベントは発火しない（初期状態もクリア）
        if (DataManager.PlayData.level == HypnosisLevelDisableUrgeThresholdEvents)
        {
            for (int i = 0; i < events.Count; i++)
            {
                events[i].isActive = false;
            }
        }
        else
        {
            // 既に閾値を超えていた場合の扱い
            for (int i = 0; i < events.Count; i++)
            {
                // An event already at or over its threshold starts active, so it waits for a drop
                // and a new rise instead of firing on the first change.
                bool wasActive = prevNormalized >= events[i].threshold;
                events[i].isActive = wasActive;

                if (fireOnInitIfAlreadyExceeded && wasActive)
                {
                    events[i].onEnter?.Invoke();
                }
            }

        }

        // R3's ReactiveProperty sends the current value on subscribe. Since that value equals
        // prevNormalized, the first call crosses nothing.
        peeGauge.Current
            .AsObservable()
            .Subscribe(v => OnValueChanged(Normalize(v)))
            .AddTo(disposables);
    }

    private void OnDestroy()
    {
        disposables?.Dispose();
        disposables = null;
    }

    private float Normalize(float value)
    {
        // A non-positive Max counts as full, so no division by it happens.
        if (peeGauge.Max <= 0f) return 1f;
        return Mathf.Clamp01(value / peeGauge.Max);
    }

    /// <summary>
    /// Fraction from the last handled change; each crossing is judged against it.
    /// </summary>
    private float prevNormalized;

    private void OnValueChanged(float normalized)
    {
        currentNormalized = normalized;

        // レベル6では尿意閾値イベントに一切触れない
        if (DataManager.PlayData.level == HypnosisLevelDisableUrgeThresholdEvents)
        {
            for (int i = 0; i < events.Count; i++)
            {
                events[i].isActive = false;
            }
            prevNormalized = normalized;
            return;
        }

        for (int i = 0; i < events.Count; i++)
        {
            var e = events[i];

            // 「下から上へ閾値を超えた」瞬間だけ onEnter
            if (!e.isActive && prevNormalized < e.threshold && normalized >= e.threshold)
            {
                // For threshold 0.7, a change from 0.65 to 0.72 fires onEnter once; further rises
                // do nothing while isActive stays set.
                e.isActive = true;
                e.onEnter?.Invoke();
                continue;
            }

            // 閾値より下に戻ったら次回も発火できるようにする
            if (e.resetWhenBelow && e.isActive && prevNormalized >= e.threshold && normalized < e.threshold)
            {
                // With resetWhenBelow false, the event stays active after falling back, so it
                // fires at most once until Init sets the flags again.
                e.isActive = false;
            }
        }

        // Updated after the loop, so every event in one change is compared against the same
        // previous value.
        prevNormalized = normalized;
    }
}
