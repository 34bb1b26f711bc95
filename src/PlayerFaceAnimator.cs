/*
 * Feeds the Animator the pee gauge value and briefly raises the Order flag after each delivery.
 * Init hashes the parameter names, applies the current gauge value and clears Order. It then
 * subscribes to both the gauge stream and the delivery interactor's OrderCompleted. Each
 * completion sets Order to true and starts a timer that sets it back to false after
 * orderDurationSec.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using R3;
using UnityEngine;

public sealed class PlayerFaceAnimator : MonoBehaviour, IInitializable
{
    private const int HypnosisLevelNoUrgeFaceAnimation = 6;

    [Header("Animatorパラメータ")]
    [SerializeField] private string peeGaugeParamName = "PeeGauge";
    [SerializeField] private string orderBoolParamName = "Order";

    [Header("必須")]
    [SerializeField] private PeeGaugeModel peeGauge;
    [SerializeField] private PlayerDeliveryInteractor deliveryInteractor;
    [SerializeField] private Animator animator;

    [Header("注文アニメーション")]
    [SerializeField, Min(0f)] private float orderDurationSec = 0.8f;

    [Header("値マッピング")]
    [SerializeField] private bool normalize01 = false;

    /// <summary>
    /// The hashes are computed in Init, so ApplyValue and TriggerOrder rely on Init having run
    /// first.
    /// </summary>
    private int peeGaugeParamHash;
    private int orderBoolParamHash;

    private CompositeDisposable disposable;
    private CancellationTokenSource orderCts;

    public void Init()
    {
        peeGaugeParamHash = Animator.StringToHash(peeGaugeParamName);
        orderBoolParamHash = Animator.StringToHash(orderBoolParamName);

        disposable?.Dispose();
        disposable = new CompositeDisposable();

        ApplyValue(peeGauge.Value);

        // Order初期OFF
        animator.SetBool(orderBoolParamHash, false);

        // PeeGauge購読
        peeGauge.Current
            .Subscribe(v => ApplyValue(v))
            .AddTo(disposable);

        // 納品完了で注文アニメ開始
        deliveryInteractor.OrderCompleted
            .Subscribe(_ => TriggerOrder())
            .AddTo(disposable);
    }

    private void OnDestroy()
    {
        disposable?.Dispose();
        CancelOrderTimer();
    }

    private void ApplyValue(float value)
    {
        // At level 6 the float is forced to 0, whatever the gauge holds.
        if (DataManager.PlayData.level == HypnosisLevelNoUrgeFaceAnimation)
        {
            animator.SetFloat(peeGaugeParamHash, 0f);
            return;
        }

        float applyValue;

        // With normalize01, Max 100 and value 50 give 0.5, and a non-positive Max gives 0. Without
        // it, the raw value is passed through.
        if (normalize01)
        {
            applyValue = (peeGauge.Max <= 0f) ? 0f : Mathf.Clamp01(value / peeGauge.Max);
        }
        else
        {
            applyValue = value;
        }

        animator.SetFloat(peeGaugeParamHash, applyValue);
    }

    private void TriggerOrder()
    {
        // Cancelling the previous timer first means back-to-back deliveries keep Order on until
        // orderDurationSec after the latest one.
        CancelOrderTimer();

        animator.SetBool(orderBoolParamHash, true);

        orderCts = new CancellationTokenSource();
        TurnOffOrderAfterDelay(orderCts.Token).Forget();
    }

    private async UniTaskVoid TurnOffOrderAfterDelay(CancellationToken token)
    {
        try
        {
            // Milliseconds are truncated, so 0.8 s becomes 800 ms. Scaled time is used, so the
            // timer stops while the time scale is zero.
            await UniTask.Delay(
                (int)(orderDurationSec * 1000f),
                ignoreTimeScale: false,
                PlayerLoopTiming.Update,
                token
            );

            // Skipped when the timer is cancelled, so Order stays true unless a newer timer clears
            // it.
            animator.SetBool(orderBoolParamHash, false);
        }
        catch (System.OperationCanceledException)
        {
            // 何もしない
        }
    }

    private void CancelOrderTimer()
    {
        if (orderCts == null) return;

        orderCts.Cancel();
        orderCts.Dispose();
        orderCts = null;
    }
}
