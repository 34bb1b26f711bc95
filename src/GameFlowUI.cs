/*
 * Shows one of the title, in-game and result panels in response to GameDriver events, and forwards
 * button clicks to the driver. A click disables the current panel's selectables and sets
 * transitionLocked; only the next Show* call clears both. The result panel appears on GameEnded,
 * which the driver raises before its Result flow notification. Button and driver listeners are
 * added in OnEnable and removed in OnDisable.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

//=================================//
// ゲームフローの表示
//=================================//
public sealed class GameFlowUI : MonoBehaviour
{
	public enum ViewState { Title, InGame, Result }

	public ViewState Current { get; private set; }

	[Header("必須")]
	[SerializeField] private GameDriver driver;

	[Header("パネル（ルートGameObject）")]
	[SerializeField] private GameObject titleRoot;
	[SerializeField] private GameObject inGameRoot;
	[SerializeField] private GameObject resultRoot;

	[Header("オプション")]
	[SerializeField] private bool showTitleOnStart = true;

	[Header("タイトルボタン")]
	[SerializeField] private Button playButton;
	[SerializeField] private Button quitButton;
	[SerializeField] private TitleLevelSelectorUI titleLevelSelectorUI;
	[SerializeField] private TitleLanguageSelectorUI titleLanguageSelectorUI;

	[Header("リザルトボタン")]
	[SerializeField] private Button toTitleButton;
	[SerializeField] private Button playAgainButton;

	/// <summary>
	/// Blocks further clicks from the moment one is handled until a Show* method runs.
	/// </summary>
	private bool transitionLocked;

	void OnEnable()
	{
		if (playButton != null) playButton.onClick.AddListener(OnClickPlay);
		if (quitButton != null) quitButton.onClick.AddListener(OnClickQuit);
		if (toTitleButton != null) toTitleButton.onClick.AddListener(OnClickToTitle);
		if (playAgainButton != null) playAgainButton.onClick.AddListener(OnClickPlayAgain);

		if (driver != null)
		{
			driver.FlowRequested += OnFlowRequested;
			driver.GameEnded += OnGameEnded;
		}
	}

	void OnDisable()
	{
		if (playButton != null) playButton.onClick.RemoveListener(OnClickPlay);
		if (quitButton != null) quitButton.onClick.RemoveListener(OnClickQuit);
		if (toTitleButton != null) toTitleButton.onClick.RemoveListener(OnClickToTitle);
		if (playAgainButton != null) playAgainButton.onClick.RemoveListener(OnClickPlayAgain);

		if (driver != null)
		{
			driver.FlowRequested -= OnFlowRequested;
			driver.GameEnded -= OnGameEnded;
		}
	}

	void Start()
	{
		// With showTitleOnStart off, no panel is changed until the driver raises an event, and
		// Current keeps its default of Title.
		if (showTitleOnStart) ShowTitle();
	}

	private void OnClickPlay()
	{
		if (transitionLocked) return;

		LockCurrentViewInteraction();
		driver.RequestStartGame();
	}

	private void OnClickPlayAgain()
	{
		if (transitionLocked) return;

		LockCurrentViewInteraction();
		driver.RequestStartGame();
	}

	private void OnClickToTitle()
	{
		if (transitionLocked) return;
		LockCurrentViewInteraction();
		driver.RequestReturnToTitle();
	}

	private void OnClickQuit()
	{
		if (transitionLocked) return;
		LockCurrentViewInteraction();
		driver.RequestExit();
		// Quit follows the exit request immediately, without waiting for the driver's loop.
		Application.Quit();
	}

	private void OnFlowRequested(GameDriver.GameFlowRequest req)
	{
		switch (req)
		{
			case GameDriver.GameFlowRequest.Title:
				ShowTitle();
				break;
			case GameDriver.GameFlowRequest.InGame:
				ShowInGame();
				break;
			case GameDriver.GameFlowRequest.Result:
				// Nothing happens for Result, because OnGameEnded has already shown the result
				// panel by then.
				break;
		}
	}

	private void OnGameEnded(GameDriver.GameEndReason _)
	{
		ShowResult();
	}

	private void ShowTitle()
	{
		transitionLocked = false;
		Current = ViewState.Title;
		SetActive(titleRoot, true);
		SetActive(inGameRoot, false);
		SetActive(resultRoot, false);
		SetTitleInteractionEnabled(true);
		SetResultInteractionEnabled(false);
		// Refreshes the level selector so it can reflect a maxLevel saved at the end of a run.
		titleLevelSelectorUI?.RefreshFromData();
	}

	private void ShowInGame()
	{
		transitionLocked = false;
		Current = ViewState.InGame;
		SetActive(titleRoot, false);
		SetActive(inGameRoot, true);
		SetActive(resultRoot, false);
		SetTitleInteractionEnabled(false);
		SetResultInteractionEnabled(false);
	}

	private void ShowResult()
	{
		transitionLocked = false;
		Current = ViewState.Result;
		SetActive(titleRoot, false);
		SetActive(inGameRoot, false);
		SetActive(resultRoot, true);
		SetTitleInteractionEnabled(false);
		SetResultInteractionEnabled(true);
	}

	private static void SetActive(GameObject go, bool active)
	{
		if (go != null) go.SetActive(active);
	}

	private void LockCurrentViewInteraction()
	{
		transitionLocked = true;
		// InGame has no case, so locking leaves that panel's controls untouched.
		switch (Current)
		{
			case ViewState.Title:
				SetTitleInteractionEnabled(false);
				break;
			case ViewState.Result:
				SetResultInteractionEnabled(false);
				break;
		}
	}

	private void SetTitleInteractionEnabled(bool enabled)
	{
		SetRootInteractable(titleRoot, enabled);
		titleLevelSelectorUI?.SetInteractionEnabled(enabled);
		titleLanguageSelectorUI?.SetInteractionEnabled(enabled);
	}

	private void SetResultInteractionEnabled(bool enabled)
	{
		SetRootInteractable(resultRoot, enabled);
	}

	private static void SetRootInteractable(GameObject root, bool enabled)
	{
		if (root == null) return;

		List<Selectable> selectables = new List<Selectable>();
		// Includes inactive children, so controls under hidden objects also change state.
		root.GetComponentsInChildren(true, selectables);
		for (int i = 0; i < selectables.Count; i++)
		{
			if (selectables[i] != null)
			{
				selectables[i].interactable = enabled;
			}
		}
	}
}
