/*
 * Counts play time up toward a serialized limit and publishes elapsed seconds, remaining seconds
 * and a remaining ratio as reactive properties, plus a time-up signal. Init zeroes the values
 * once. ResetForNewGame zeroes them again and starts counting, calling Init first if needed.
 * TickAsync is driven from outside and adds Time.deltaTime only while running. Every value change
 * goes through SetTime, so the three properties always agree. Reaching the limit stops the count
 * and emits TimeUp, while Stop halts it without emitting anything.
 */
using Cysharp.Threading.Tasks;
using R3;
using System.Threading;
using UnityEngine;

public sealed class GameTimer : MonoBehaviour, IInitializable, ITickableAsync, IResettable
{
    [Header("設定")]
    [SerializeField, Min(0f)] private float timeLimit = 60f; // 制限時間（秒）

    // 経過時間（秒）
    private readonly ReactiveProperty<float> elapsed = new(0f);
    // 残り時間（秒）
    private readonly ReactiveProperty<float> remaining = new(0f);
    // 残り時間率（0～1）
    private readonly ReactiveProperty<float> remaining01 = new(1f);

    // 時間切れ通知
    private readonly Subject<Unit> timeUp = new();

    private bool initialized;   // Init 実行済みか
    /// <summary>
    /// Only ResetForNewGame sets this to true; Init leaves it false, so ticks do nothing until a
    /// reset.
    /// </summary>
    private bool running;       // カウント進行中か

    /// <summary>設定した制限時間（秒）</summary>
    public float TimeLimit => timeLimit;

    /// <summary>経過時間（秒）</summary>
    public ReadOnlyReactiveProperty<float> Elapsed => elapsed;

    /// <summary>残り時間（秒）</summary>
    public ReadOnlyReactiveProperty<float> Remaining => remaining;

    /// <summary>残り時間率（0～1）</summary>
    public ReadOnlyReactiveProperty<float> Remaining01 => remaining01;

    /// <summary>制限時間に達した瞬間に発火</summary>
    public Observable<Unit> TimeUp => timeUp;

    /// <summary>
    /// 初期化。ゲーム開始時に一度だけ呼ぶ
    /// </summary>
    public void Init()
    {
        if (initialized) return;
        initialized = true;

        SetTime(0f);
        running = false;
    }

    public void ResetForNewGame()
    {
        Debug.Log("ResetForNewGame");
        // 未初期化なら先に初期化する
        if (!initialized) Init();

        running = true;
        SetTime(0f);
    }

    /// <summary>
    /// 毎ターン呼ばれて経過時間を進める
    /// </summary>
    public UniTask TickAsync(CancellationToken token)
    {
        // まだ初期化されていない、もしくはゲーム未実行なら何もしない
        if (!initialized || !running) return UniTask.CompletedTask;

        float elapsedSec = elapsed.CurrentValue + Time.deltaTime;
        SetTime(elapsedSec);

        // 制限時間に達したらイベント通知して停止
        if (elapsed.CurrentValue >= timeLimit)
        {
            // running is cleared before OnNext, so a subscriber that calls ResetForNewGame from
            // the TimeUp handler keeps its running = true.
            running = false;
            timeUp.OnNext(Unit.Default);
        }

        return UniTask.CompletedTask;
    }

    /// <summary>
    /// カウント停止
    /// </summary>
    public void Stop() => running = false;

    /// <summary>
    /// 値更新
    /// </summary>
    private void SetTime(float elapsedSec)
    {
        // Worked example: limit 60 and elapsed 15 give remaining 45 and ratio 0.75. A limit of 0
        // gives ratio 0 instead of dividing by zero.
        float limit = Mathf.Max(0f, timeLimit);
        float elapsedClamped = Mathf.Clamp(elapsedSec, 0f, limit);
        float remainingSec = Mathf.Max(0f, limit - elapsedClamped);
        float remainingRatio = limit <= 0f ? 0f : Mathf.Clamp01(remainingSec / limit);

        elapsed.Value = elapsedClamped;
        remaining.Value = remainingSec;
        remaining01.Value = remainingRatio;
    }

    /// <summary>
    /// 破棄時にストリームを解放
    /// </summary>
    private void OnDestroy()
    {
        timeUp?.Dispose();
        elapsed?.Dispose();
        remaining?.Dispose();
        remaining01?.Dispose();
    }
}
