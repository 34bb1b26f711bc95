/*
 * Holds the gauge value as a reactive property clamped to 0..max. Alongside it keeps an
 * achievement value that records the last clamped value whenever a write asks for it.
 */
using R3;
using UnityEngine;
public sealed class PeeGaugeModel : MonoBehaviour, IResettable
{
    [SerializeField] private float max = 100f;

    [Header("リセット")]
    [Tooltip("新しいプレイ開始時の初期値")]
    [SerializeField] private float initialValue;

    private readonly ReactiveProperty<float> current = new ReactiveProperty<float>(0f);
    private float achievementValue;

    public float Max => max;
    /// <summary>
    /// The gauge value itself, read-only to its readers.
    /// </summary>
    public ReadOnlyReactiveProperty<float> Current => current;
    public float Value => current.Value;
    public float AchievementValue => achievementValue;

    public void ResetForNewGame()
    {
        Set(initialValue, true);
    }

    public void Add(float amount)
    {
        Set(current.Value + amount, true);
    }

    public void Set(float value, bool updateAchievementValue = true)
    {
        // Every write goes through this clamp. With max 100, a value of 95 plus Add(10) stores
        // 100, and negative results stop at 0.
        float clamped = Mathf.Clamp(value, 0f, max);
        current.Value = clamped;
        if (updateAchievementValue)
        {
            // Passing false changes the gauge without touching the recorded achievement value.
            achievementValue = clamped;
        }
    }

    public void ResetTo(float value)
    {
        Set(value, true);
    }
}
