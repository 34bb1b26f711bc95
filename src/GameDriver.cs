/*
 * Drives the scene through title, play and result phases. Awake loads saved play, system and
 * achievement data, builds and initializes the registered systems, and creates the lifetime token
 * and end-condition watcher. Start then waits for sound setup and loops, taking one flow request
 * at a time and acting on it according to the current state. Each transition runs with a busy flag
 * set, so requests that arrive meanwhile are dropped, and that includes every request during a
 * whole run. A run resets data and systems, may play an opening timeline, starts the watcher, and
 * ticks all systems each frame until an end reason is set; it then plays an ending, saves level
 * progress and raises GameEnded.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using ZalroFen;
public sealed class GameDriver : MonoBehaviour
{
	public enum GameFlowRequest
	{
		None,
		Title,
		InGame,
		Result,
		Exit
	}

	public enum FlowState
	{
		None,
		Title,
		InGame,
		Result,
		Exiting
	}

	/// <summary>
	/// None means the run is still going. RunLoop exits as soon as any other value is stored in
	/// EndReason, and only TimeUp counts as a clear for level unlocking.
	/// </summary>
	public enum GameEndReason
	{
		None,
		TimeUp,
		PeeGaugeMaxed,
		TooManyOrderCancels,
		HypnosisLevel6Toilet,
		TooManyToiletBreaks
	}

	[Header("参照")]
	[SerializeField] private GameTimer gameTimer;
	[SerializeField] private PlayableDirectorManager playableDirectorManager;
	[SerializeField] private PeeGaugeModel peeGauge;
	[SerializeField] private CustomerOrderManager customerOrderManager;
	[Header("注文キャンセルによるゲームオーバー")]
	[SerializeField][Min(1)] private int maxOrderCancelCount = 3;

	// フロー制御
	[Header("フロー")]
	[SerializeField] private bool playOpEveryStart;

	/// <summary>
	/// GameEndReason.None has no entry, so ResolveEndingTimeline falls back to EndingTimeUp for it.
	/// </summary>
	private static readonly Dictionary<GameEndReason, TimelineType> endingTimelineByReason =
		new Dictionary<GameEndReason, TimelineType>
		{
			{ GameEndReason.TimeUp, TimelineType.EndingTimeUp },
			{ GameEndReason.PeeGaugeMaxed, TimelineType.EndingPeeGaugeMaxed },
			{ GameEndReason.TooManyOrderCancels, TimelineType.EndingTooManyOrderCancels },
			{ GameEndReason.HypnosisLevel6Toilet, TimelineType.EndingHypnosisLevel6Toilet },
			{ GameEndReason.TooManyToiletBreaks, TimelineType.EndingTooManyToiletBreaks },
		};

	/// <summary>
	/// Levels outside 1–6, or a level whose timeline the director manager lacks, fall back to
	/// TimelineType.Opening in ResolveOpeningTimeline.
	/// </summary>
	private static readonly Dictionary<int, TimelineType> openingTimelineByLevel =
		new Dictionary<int, TimelineType>
		{
			{ 1, TimelineType.OpeningLevel1 },
			{ 2, TimelineType.OpeningLevel2 },
			{ 3, TimelineType.OpeningLevel3 },
			{ 4, TimelineType.OpeningLevel4 },
			{ 5, TimelineType.OpeningLevel5 },
			{ 6, TimelineType.OpeningLevel6 },
		};

	public event Action<GameEndReason> GameEnded;
	public event Action<GameFlowRequest> FlowRequested;
	public event Action<int, int> OrderCancelCountChanged;
	public event Action OpeningSequenceCompleted;

	/// <summary>
	/// Changed only by the Enter* methods; the Start loop reads it to decide what a request means.
	/// </summary>
	private FlowState state = FlowState.Title;
	private CancellationTokenSource lifetimeCts;
	/// <summary>
	/// Linked to the lifetime token and replaced by PlayOnceAsync for each run. Cancelling it ends
	/// RunLoop but not the opening or ending timelines, which await the lifetime token instead.
	/// </summary>
	private CancellationTokenSource playCts; // ゲーム

	// システムレジストリ
	[Header("レジストリ")]
	[SerializeField] private GameSystemRegistry systemRegistry;

	// ゲーム終了条件
	private GameEndConditionWatcher endConditionWatcher;
	public GameEndReason EndReason { get; private set; } = GameEndReason.None;
	public int CurrentRunLevel { get; private set; } = 1;
	public int MaxOrderCancelCount => maxOrderCancelCount;
	/// <summary>
	/// Before Awake creates the watcher, these report 0 used and the full inspector maximum
	/// remaining.
	/// </summary>
	public int CurrentOrderCancelCount => endConditionWatcher?.CurrentOrderCancelCount ?? 0;
	public int RemainingOrderCancelCount => endConditionWatcher?.RemainingOrderCancelCount ?? maxOrderCancelCount;

	/// <summary>
	/// Together with playOpEveryStart, decides whether PlayOnceAsync plays the opening; set on the
	/// first run and never cleared.
	/// </summary>
	private bool playedOpOnce;

	/// <summary>
	/// flowTcs is the waiter the Start loop awaits. pendingRequest holds a request made while no
	/// waiter existed, so the next wait returns it at once.
	/// </summary>
	private UniTaskCompletionSource<GameFlowRequest> flowTcs;
	private GameFlowRequest pendingRequest;
	/// <summary>
	/// Set by RunFlowTransitionAsync for the whole transition, which for a started game lasts until
	/// the result is shown.
	/// </summary>
	private bool isFlowTransitionInProgress;

	// 実績データ
	public AchievementsData AchievementsData => achievementsData;
	private AchievementsData achievementsData;

	//===============================//
	// 初期化
	//===============================//
	void Awake()
	{
		// プレイデータのロード
		DataManager.LoadPlayData();
		DataManager.LoadSystemData();

		// 実績データのロード
		achievementsData = new AchievementsData();
		achievementsData.LoadAchievements();

		// Rebuild must come before InitAll so the lists are filled; passing this keeps the driver
		// itself out of the lists.
		systemRegistry.Rebuild(this);
		systemRegistry.InitAll();

		// フロー用のキャンセルトークン
		lifetimeCts = new CancellationTokenSource();

		// ゲーム終了条件を設定
		endConditionWatcher = new GameEndConditionWatcher(gameTimer, peeGauge, customerOrderManager, maxOrderCancelCount);
	}

	async void Start()
	{
		// EnterTitle starts BGM, so the sound system has to be ready first.
		await SoundManager.WaitForInitializeAsync();

		EnterTitle();

		try
		{
			while (!lifetimeCts.IsCancellationRequested && state != FlowState.Exiting)
			{
				GameFlowRequest req = await WaitForFlowRequestAsync(lifetimeCts.Token);
				// Exit is honored in any state and ends the loop, but the flag check in
				// RequestFlow means it only reaches here between transitions.
				if (req == GameFlowRequest.Exit)
				{
					EnterExiting();
					return;
				}

				// Requests that do not fit the state, such as Title while already on the title,
				// are consumed and ignored.
				switch (state)
				{
					case FlowState.Title:
						if (req == GameFlowRequest.InGame)
						{
							await RunFlowTransitionAsync(async () =>
							{
								// Only the title path fades out first; replaying from the result
								// goes straight into the run.
								await ScreenFade.Instance.FadeOutAsync();
								await StartGameFlowAsync(lifetimeCts.Token);
							});
						}
						break;

					case FlowState.Result:
						if (req == GameFlowRequest.InGame)
						{
							await RunFlowTransitionAsync(async () =>
							{
								await StartGameFlowAsync(lifetimeCts.Token);
							});
						}
						else if (req == GameFlowRequest.Title)
						{
							await RunFlowTransitionAsync(async () =>
							{
								await ReturnToTitleAsync(lifetimeCts.Token);
							});
						}
						break;
				}
			}
		}
		catch (OperationCanceledException) { }
	}

	/// <summary>
	/// Cancelling the lifetime token also cancels the pending flow wait and, through the link, the
	/// current run's token.
	/// </summary>
	void OnDestroy()
	{
		lifetimeCts?.Cancel();
		lifetimeCts?.Dispose();
		lifetimeCts = null;

		CleanupPlayScope();

		endConditionWatcher?.Dispose();
		endConditionWatcher = null;
	}

	//===============================//
	// UIからの呼びかけ
	//===============================//
	public void RequestStartGame() => RequestFlow(GameFlowRequest.InGame);
	public void RequestReturnToTitle() => RequestFlow(GameFlowRequest.Title);
	public void RequestExit() => RequestFlow(GameFlowRequest.Exit);

	//===============================//
	// ゲームループ中の終了（時間 or 抑制ゲージ満タン）
	//===============================//
	public void StopGameLoop() => playCts?.Cancel();

	// 外部からゲーム終了理由を要求する（例: トイレ失敗回数超過）
	public void RequestGameEnd(GameEndReason reason)
	{
		// None is rejected here, because passing it to TryEnd would cancel the run while leaving
		// EndReason at None.
		if (reason == GameEndReason.None) return;
		TryEnd(reason);
	}

	//===============================//
	// フェーズを状態に反映
	//===============================//
	private void RequestFlow(GameFlowRequest req)
	{
		// Requests are dropped while a transition runs, and so during a whole game run, and also
		// after exiting.
		if (req == GameFlowRequest.None || isFlowTransitionInProgress || state == FlowState.Exiting) return;
		pendingRequest = req;
		// If nothing is waiting yet, flowTcs is either null or already completed, and the request
		// survives in pendingRequest for the next wait.
		flowTcs?.TrySetResult(req);
	}
	private UniTask<GameFlowRequest> WaitForFlowRequestAsync(CancellationToken token)
	{
		if (pendingRequest != GameFlowRequest.None)
		{
			GameFlowRequest req = pendingRequest;
			pendingRequest = GameFlowRequest.None;
			return UniTask.FromResult(req);
		}

		// A fresh source is made per wait. The continuation clears pendingRequest so the request
		// that completed it is not returned a second time by the next wait.
		flowTcs = new UniTaskCompletionSource<GameFlowRequest>();
		return flowTcs.Task
			.ContinueWith(req =>
			{
				pendingRequest = GameFlowRequest.None;
				return req;
			})
			.AttachExternalCancellation(token);
	}

	//===============================//
	// 以下ステート遷移
	//===============================//
	private void EnterTitle()
	{
		state = FlowState.Title;
		// The gauge is reset on every return to the title, not only at game start.
		peeGauge?.ResetForNewGame();
		SoundManager.PlayBgm(SoundManager.BGM.Stage);
		FlowRequested?.Invoke(GameFlowRequest.Title);
	}

	private async UniTask ReturnToTitleAsync(CancellationToken lifetimeToken)
	{
		// After a time-up ending, an extra timeline plays before the title, if the director
		// manager has it.
		if (EndReason == GameEndReason.TimeUp && playableDirectorManager.HasTimeline(TimelineType.HypnosisReleasedTimeUp))
		{
			await playableDirectorManager.PlayAsync(TimelineType.HypnosisReleasedTimeUp, lifetimeToken);
		}
		EnterTitle();
	}

	private void EnterInGame()
	{
		state = FlowState.InGame;
		FlowRequested?.Invoke(GameFlowRequest.InGame);
	}

	private void EnterResult()
	{
		state = FlowState.Result;
		// Music stops here; EnterTitle or the next run's PlayOnceAsync starts it again.
		SoundManager.StopBgm();
		FlowRequested?.Invoke(GameFlowRequest.Result);
	}

	private void EnterExiting()
	{
		state = FlowState.Exiting;
		SoundManager.StopBgm();
	}

	//===============================//
	// ゲームループ（終了まで）
	//===============================//
	private async UniTask StartGameFlowAsync(CancellationToken lifetimeToken)
	{
		EnterInGame();
		await PlayOnceAsync(lifetimeToken);
		// EnterResult runs after PlayOnceAsync has already raised GameEnded.
		EnterResult();
	}
	private async UniTask PlayOnceAsync(CancellationToken lifetimeToken)
	{
		// Ends the previous run's watcher subscriptions and disposes its token before a new one is
		// created.
		CleanupPlayScope();

		DataManager.ResetPlayDataForNewRun(true, false);
		// The clamped level is written back so ResolveOpeningTimeline and ApplyClearRewards read
		// the same value as CurrentRunLevel.
		CurrentRunLevel = SystemData.ClampPlayableLevel(DataManager.PlayData.level);
		DataManager.PlayData.level = CurrentRunLevel;
		EndReason = GameEndReason.None;

		playCts = CancellationTokenSource.CreateLinkedTokenSource(lifetimeToken);

		ResetAllSystemsForNewGame();

		// The opening plays on the first run, and on every run when playOpEveryStart is set.
		if (!playedOpOnce || playOpEveryStart)
		{
			playedOpOnce = true;

			TimelineType openingTimelineType = ResolveOpeningTimeline();
			// Awaited with the lifetime token, so StopGameLoop cannot cut it short.
			await playableDirectorManager.PlayAsync(openingTimelineType, lifetimeToken);
		}
		OpeningSequenceCompleted?.Invoke();
		// The watcher starts only after the opening, so no end condition can fire during it; Begin
		// also reports a count of 0 right away.
		endConditionWatcher.Begin(TryEnd, NotifyOrderCancelCountChanged);


		SoundManager.PlayBgm(SoundManager.BGM.Stage);
		try
		{
			// Cancellation from TryEnd or StopGameLoop is caught here so the ending still plays.
			await RunLoop(playCts.Token);
		}
		catch (OperationCanceledException) 
		{
		}

		// エンディング演出
		TimelineType endingTimelineType = ResolveEndingTimeline(EndReason);
		// A run stopped by StopGameLoop without a reason still has EndReason None here and gets
		// the EndingTimeUp fallback.
		await playableDirectorManager.PlayAsync(endingTimelineType, lifetimeToken);

		// Rewards are saved before GameEnded, so listeners already see the updated maxLevel.
		ApplyClearRewards();
		GameEnded?.Invoke(EndReason);
	}

	private void CleanupPlayScope()
	{
		// ゲーム終了条件を解放
		endConditionWatcher?.End();

		playCts?.Cancel();
		playCts?.Dispose();
		playCts = null;
	}

	private void ResetAllSystemsForNewGame()
	{
		systemRegistry.ResetAllForNewGame();
	}

	// 注文キャンセル回数(現状と最大)を外部UIに通知
	private void NotifyOrderCancelCountChanged(int current, int max)
	{
		OrderCancelCountChanged?.Invoke(current, max);
	}

	// ゲームループ
	private async UniTask RunLoop(CancellationToken token)
	{
		// 終了条件を満たせばループを終了させる
		while (!token.IsCancellationRequested && EndReason == GameEndReason.None)
		{
			// Each system's tick is awaited in registry order before the next starts, and then one
			// Update frame passes, so a slow tick delays every system after it.
			await systemRegistry.TickAllAsync(token);
			await UniTask.Yield(PlayerLoopTiming.Update, token);
		}
	}

	// 終了条件を達成
	private void TryEnd(GameEndReason reason)
	{
		// The first reason wins; later calls in the same run change nothing.
		if (EndReason != GameEndReason.None) return;
		EndReason = reason;
		// Cancelling playCts makes RunLoop's awaits throw OperationCanceledException, which
		// PlayOnceAsync catches.
		StopGameLoop();
	}

	/// <summary>
	/// Unlocks the next level only on a clear run played at or above the saved maximum. Example
	/// with a cap of 6: saved 3 and run 3 with TimeUp gives saved 4 and PlayData.level 4. Run 2
	/// leaves saved at 3. Saved 6 and run 6 stays 6 with nothing unlocked, because Min holds it at
	/// the cap.
	/// </summary>
	private void ApplyClearRewards()
	{
		int maxLevelCap = SystemData.MaxPlayableLevel;
		int savedMaxLevel = Mathf.Clamp(DataManager.SystemData.maxLevel, 1, maxLevelCap);
		int runLevel = Mathf.Clamp(DataManager.PlayData.level, 1, maxLevelCap);
		bool unlockedNewLevel = false;

		if (IsClearEndReason(EndReason) && runLevel >= savedMaxLevel)
		{
			savedMaxLevel = Mathf.Min(maxLevelCap, savedMaxLevel + 1);
			unlockedNewLevel = savedMaxLevel > runLevel;
		}

		DataManager.SystemData.maxLevel = savedMaxLevel;

		if (unlockedNewLevel && DataManager.PlayData != null)
		{
			DataManager.PlayData.level = savedMaxLevel;
			DataManager.SavePlayData();
		}

		// System data is saved at every run end, even when nothing changed.
		DataManager.SaveSystemData();
	}

	private static bool IsClearEndReason(GameEndReason reason)
	{
		return reason == GameEndReason.TimeUp;
	}

	private static TimelineType ResolveEndingTimeline(GameEndReason reason)
	{
		return endingTimelineByReason.TryGetValue(reason, out TimelineType tl)
			? tl
			: TimelineType.EndingTimeUp;
	}

	private TimelineType ResolveOpeningTimeline()
	{
		int level = SystemData.ClampPlayableLevel(DataManager.PlayData.level);
		// The level-specific opening is used only when both the table entry and the director
		// manager's timeline exist.
		return openingTimelineByLevel.TryGetValue(level, out TimelineType tl) && playableDirectorManager.HasTimeline(tl)
			? tl
			: TimelineType.Opening;
	}

	/// <summary>
	/// The finally block clears the busy flag even when the transition throws or is cancelled;
	/// otherwise every later request would be dropped.
	/// </summary>
	private async UniTask RunFlowTransitionAsync(Func<UniTask> transition)
	{
		if (transition == null) return;

		isFlowTransitionInProgress = true;
		try
		{
			await transition();
		}
		finally
		{
			isFlowTransitionInProgress = false;
		}
	}
}
