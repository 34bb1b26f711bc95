/*
 * Turns the timer, gauge and order-cancel streams into one end reason per run. Begin drops old
 * subscriptions, resets the cancel count and subscribes again, while End or Dispose drops them.
 * RequestEnd passes a reason to the callback only once per Begin, and flags in SystemData can skip
 * individual conditions.
 */
using System;
using R3;
using UnityEngine;

//=================================//
// ゲーム終了条件の監視
//=================================//
public sealed class GameEndConditionWatcher : IDisposable
{
	/// <summary>
	/// At this play level, a full gauge never ends the run.
	/// </summary>
	private const int HypnosisLevelIgnorePeeGaugeMaxGameOver = 6;
	private readonly GameTimer gameTimer;
	private readonly PeeGaugeModel peeGauge;
	private readonly CustomerOrderManager customerOrderManager;
	private readonly int maxOrderCancelCount;

	public int MaxOrderCancelCount => maxOrderCancelCount;
	public int CurrentOrderCancelCount { get; private set; }
	public int RemainingOrderCancelCount => Mathf.Max(0, maxOrderCancelCount - CurrentOrderCancelCount);

	private CompositeDisposable disposables;
	private bool hasEnded;

	public GameEndConditionWatcher(GameTimer gameTimer, PeeGaugeModel peeGauge, CustomerOrderManager customerOrderManager, int maxOrderCancelCount)
	{
		this.gameTimer = gameTimer;
		this.peeGauge = peeGauge;
		this.customerOrderManager = customerOrderManager;
		// A maximum below 1 becomes 1, so the limit is reached after at least one cancel.
		this.maxOrderCancelCount = Mathf.Max(1, maxOrderCancelCount);
	}

	// ゲームループ開始時にサブスクライブする
	public void Begin(Action<GameDriver.GameEndReason> onEndRequested, Action<int, int> onOrderCancelCountChanged)
	{
		// Calling End first keeps a repeated Begin from stacking subscriptions.
		End();
		hasEnded = false;
		CurrentOrderCancelCount = 0;
		onOrderCancelCountChanged?.Invoke(CurrentOrderCancelCount, maxOrderCancelCount);

		disposables = new CompositeDisposable();

		// タイムアップ
		gameTimer.TimeUp
			.Subscribe(_ =>
			{
				if (DataManager.SystemData != null && DataManager.SystemData.m_ignoreTimeLimitGameOver)
				{
					return;
				}
				if (DataManager.SystemData != null && DataManager.SystemData.m_invincibleMode)
				{
					return;
				}
				RequestEnd(GameDriver.GameEndReason.TimeUp, onEndRequested);
			})
			.AddTo(disposables);

		// ゲージ最大 → 失敗終了
		peeGauge.Current
			.Subscribe(v =>
			{
				if(DataManager.PlayData.level == HypnosisLevelIgnorePeeGaugeMaxGameOver)
				{
					return;
				}
				if (DataManager.SystemData != null && DataManager.SystemData.m_invincibleMode)
				{
					return;
				}
				// Ends the run once an emitted value reaches or passes the gauge's Max.
				if (v >= peeGauge.Max)
				{
					RequestEnd(GameDriver.GameEndReason.PeeGaugeMaxed, onEndRequested);
				}
			})
			.AddTo(disposables);

		// 注文キャンセル回数が上限に達した → 終了
		customerOrderManager.OrderCanceled
			.Subscribe(_ =>
			{
				// Once any end was requested, further cancels are not counted.
				if (hasEnded) return;

				CurrentOrderCancelCount++;
				onOrderCancelCountChanged?.Invoke(CurrentOrderCancelCount, maxOrderCancelCount);

				// In invincible mode, cancels are still counted and reported but never end the
				// run.
				if (DataManager.SystemData != null && DataManager.SystemData.m_invincibleMode)
				{
					return;
				}

				if (CurrentOrderCancelCount >= maxOrderCancelCount)
				{
					RequestEnd(GameDriver.GameEndReason.TooManyOrderCancels, onEndRequested);
				}
			})
			.AddTo(disposables);
	}

	public void End()
	{
		disposables?.Dispose();
		disposables = null;
	}

	public void Dispose() => End();

	private void RequestEnd(GameDriver.GameEndReason reason, Action<GameDriver.GameEndReason> onEndRequested)
	{
		// hasEnded is reset only by Begin.
		if (hasEnded) return;
		hasEnded = true;
		onEndRequested?.Invoke(reason);
	}
}
