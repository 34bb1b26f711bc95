/*
 * Raises the pee gauge while the move agent reports movement, after a delay of continuous
 * movement, at a rate that ramps up the longer movement lasts and is higher while water is
 * carried. At the level HypnosisLevelPoolOnMove, gains made during movement are held in a pool and
 * added in one lump once movement stops, or on the next direct add. Being busy resets the movement
 * timer, and stopping resets it and flushes the pool.
 */
using Cysharp.Threading.Tasks;
using R3;
using System.Threading;
using UnityEngine;

#nullable disable

public sealed class PlayerMovePeeIncrease : MonoBehaviour, IInitializable, ITickableAsync
{
    [Header("開始遅延")]
    [Tooltip("増加を開始するまでに必要な連続移動時間")]
    [Min(0f)]
    [SerializeField] private float startAfterSec = 0.6f;

    [Header("必須")]
    [SerializeField] private PlayerMoveAgent2D moveAgent;
    [SerializeField] private PeeGaugeModel     peeGauge;

    [Header("基本増加量（水なし）")]
    [Tooltip("水を持っていない状態で移動中に1秒ごとに増える量")]
    [Min(0f)]
    [SerializeField] private float addPerSec_Normal = 0.6f;

    [Header("水あり増加量（水運搬中）")]
    [Tooltip("水を持っている状態で移動中に1秒ごとに増える量")]
    [Min(0f)]
    [SerializeField] private float addPerSec_WithWater = 6.0f;

    [Header("加算補正（任意）")]
    [Tooltip("連続移動時間に応じた追加の増加率")]
    [Min(0f)]
    [SerializeField] private float rampPerSec = 0.3f;
    [Tooltip("倍率の上限値")]
    [Min(1f)]
    [SerializeField] private float maxMultiplier = 3f;
    [SerializeField] private PlayerBusyModel     busy;
    [SerializeField] private PlayerCarryWater    carryWater;

    /// <summary>
    /// At this play data level the gauge gain is deferred into pooledIncrease.
    /// </summary>
    private const int HypnosisLevelPoolOnMove = 2;

    private float movingContinuousSec;
    private float pooledIncrease;

    public void Init()
    {
        movingContinuousSec = 0f;
        pooledIncrease = 0f;
    }

    public UniTask TickAsync(CancellationToken token)
    {
        if (token.IsCancellationRequested)
            return UniTask.CompletedTask;

        float dt = Time.deltaTime;
        bool isMoving = moveAgent != null && moveAgent.IsMoving;
        bool hypnosisLevelPool = DataManager.PlayData.level == HypnosisLevelPoolOnMove;
        if (isMoving)
        {
            bool busyNow = busy != null && busy.IsBusy;
            // Busy resets the timer but keeps any pool, which is flushed once movement ends.
            if (busyNow)
            {
                movingContinuousSec = 0f;
                return UniTask.CompletedTask;
            }

            movingContinuousSec += dt;
            if (movingContinuousSec < startAfterSec)
                return UniTask.CompletedTask;

            float rampSec = movingContinuousSec - startAfterSec;
            // With defaults, 2.6 s of movement gives rampSec 2.0 and a multiplier of 1.6, so the
            // rate without water is 0.96 per second; the cap of 3 is reached after about 6.7 s of
            // ramp.
            float multiplier = Mathf.Clamp(1f + rampPerSec * rampSec, 1f, maxMultiplier);
            float perSec = (carryWater != null && carryWater.HasWater) ? addPerSec_WithWater : addPerSec_Normal;
            float inc = perSec * multiplier * dt;
            if (inc <= 0f)
                return UniTask.CompletedTask;

            if (hypnosisLevelPool)
            {
                pooledIncrease += inc;
            }
            else
            {
                // The pool is flushed first, so nothing pooled is lost if the level changes
                // mid-move.
                if (pooledIncrease > 0f)
                {
                    peeGauge.Add(pooledIncrease);
                    pooledIncrease = 0f;
                }
                peeGauge.Add(inc);
            }
        }
        else
        {
            movingContinuousSec = 0f;
            if (pooledIncrease > 0f)
            {
                peeGauge.Add(pooledIncrease);
                pooledIncrease = 0f;
            }
        }

        return UniTask.CompletedTask;
    }
}
