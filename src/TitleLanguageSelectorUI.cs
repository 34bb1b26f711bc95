/*
 * Steps the active I2 Localization language left or right from the title screen and saves the
 * choice. The language list is reloaded from LocalizationManager on each refresh and each step,
 * and the current position is found by matching CurrentLanguage in that list. ChangeLanguage moves
 * one step, wrapping or clamping according to wrapSelection, then sets the language, stores its
 * code in SystemData, saves and plays a sound. UpdateView only shows or hides the arrow buttons:
 * both are hidden with no languages, both are shown when wrapping with more than one, and
 * otherwise each is hidden at its end of the list.
 */
using System.Collections.Generic;
using I2.Loc;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using ZalroFen;

public sealed class TitleLanguageSelectorUI : MonoBehaviour, IInitializable
{
    [Header("Buttons")]
    [SerializeField] private Button leftButton;
    [SerializeField] private Button rightButton;

    [Header("Input")]
    [SerializeField] private bool allowInputAction = true;
    [SerializeField] private InputActionReference leftAction;
    [SerializeField] private InputActionReference rightAction;
    /// <summary>
    /// When false, the selection stops at the first and last languages and the arrow for a blocked
    /// direction is hidden.
    /// </summary>
    [SerializeField] private bool wrapSelection = true;

    /// <summary>
    /// Filled only by ReloadLanguages, so it stays empty until Init, RefreshView or a step runs.
    /// </summary>
    private readonly List<string> languages = new();
    private bool enabledLeftActionByThis;
    private bool enabledRightActionByThis;
    private bool interactionEnabled = true;

    public void Init()
    {
        RefreshView();
    }

    private void OnEnable()
    {
        if (leftButton != null)
        {
            leftButton.onClick.AddListener(OnClickLeft);
        }

        if (rightButton != null)
        {
            rightButton.onClick.AddListener(OnClickRight);
        }

        // No redraw happens here; button visibility comes from Init, RefreshView,
        // SetInteractionEnabled and each step.
        BindInputActions();
    }

    private void OnDisable()
    {
        if (leftButton != null)
        {
            leftButton.onClick.RemoveListener(OnClickLeft);
        }

        if (rightButton != null)
        {
            rightButton.onClick.RemoveListener(OnClickRight);
        }

        UnbindInputActions();
    }

    public void RefreshView()
    {
        ReloadLanguages();
        UpdateView(GetCurrentLanguageIndex());
    }

    private void OnClickLeft()
    {
        ChangeLanguage(-1);
    }

    private void OnClickRight()
    {
        ChangeLanguage(1);
    }

    private void OnInputLeft(InputAction.CallbackContext context)
    {
        ChangeLanguage(-1);
    }

    private void OnInputRight(InputAction.CallbackContext context)
    {
        ChangeLanguage(1);
    }

    /// <summary>
    /// Redraws with the list as last loaded; it does not reload the languages.
    /// </summary>
    public void SetInteractionEnabled(bool enabled)
    {
        interactionEnabled = enabled;
        UpdateView(GetCurrentLanguageIndex());
    }

    private void BindInputActions()
    {
        if (!allowInputAction)
        {
            return;
        }

        var leftInputAction = leftAction != null ? leftAction.action : null;
        if (leftInputAction != null)
        {
            leftInputAction.performed += OnInputLeft;

            if (!leftInputAction.enabled)
            {
                leftInputAction.Enable();
                enabledLeftActionByThis = true;
            }
        }

        var rightInputAction = rightAction != null ? rightAction.action : null;
        if (rightInputAction != null)
        {
            rightInputAction.performed += OnInputRight;

            if (!rightInputAction.enabled)
            {
                rightInputAction.Enable();
                enabledRightActionByThis = true;
            }
        }
    }

    private void UnbindInputActions()
    {
        var leftInputAction = leftAction != null ? leftAction.action : null;
        if (leftInputAction != null)
        {
            leftInputAction.performed -= OnInputLeft;

            if (enabledLeftActionByThis)
            {
                leftInputAction.Disable();
                enabledLeftActionByThis = false;
            }
        }

        var rightInputAction = rightAction != null ? rightAction.action : null;
        if (rightInputAction != null)
        {
            rightInputAction.performed -= OnInputRight;

            if (enabledRightActionByThis)
            {
                rightInputAction.Disable();
                enabledRightActionByThis = false;
            }
        }
    }

    private void ChangeLanguage(int step)
    {
        if (!interactionEnabled)
        {
            return;
        }

        // Reloading before reading the index makes the step use the current language list.
        ReloadLanguages();
        if (languages.Count == 0)
        {
            return;
        }

        var currentIndex = GetCurrentLanguageIndex();
        var nextIndex = currentIndex + step;

        if (wrapSelection)
        {
            // Example with 3 languages: from index 0, step -1 gives -1 % 3 = -1, then (-1 + 3) % 3
            // = 2, the last entry; from 2, step +1 gives 3 % 3 = 0.
            nextIndex = (nextIndex % languages.Count + languages.Count) % languages.Count;
        }
        else
        {
            // Without wrapping, a step past either end stays on that end, for example -1 from
            // index 0 stays 0.
            nextIndex = Mathf.Clamp(nextIndex, 0, languages.Count - 1);
        }

        // An unchanged index, such as at an end without wrapping or with a single language, saves
        // nothing and plays no sound; only the buttons are redrawn.
        if (nextIndex == currentIndex)
        {
            UpdateView(currentIndex);
            return;
        }

        LocalizationManager.CurrentLanguage = languages[nextIndex];
        // Reads the code back from LocalizationManager after the assignment, so the saved value is
        // a language code and not the name held in languages.
        DataManager.SystemData.m_language = LocalizationManager.CurrentLanguageCode;
        DataManager.SaveSystemData();
        SoundManager.PlaySE(SoundManager.SE.Button_Select);
        UpdateView(nextIndex);
    }

    private void ReloadLanguages()
    {
        languages.Clear();
        languages.AddRange(LocalizationManager.GetAllLanguages(true));
    }

    private int GetCurrentLanguageIndex()
    {
        if (languages.Count == 0)
        {
            return 0;
        }

        var index = languages.IndexOf(LocalizationManager.CurrentLanguage);
        // A current language missing from the list counts as index 0, so the next step moves from
        // the first entry.
        return index < 0 ? 0 : index;
    }

    private void UpdateView(int index)
    {
        if (languages.Count == 0)
        {
            SetButtonsActive(false, false);
            return;
        }

        // Keeps a stale or out-of-range index inside the list before deciding which end arrows to
        // hide.
        index = Mathf.Clamp(index, 0, languages.Count - 1);

        // Example: with wrapping and 3 languages both arrows show; with one language both hide;
        // without wrapping at index 0 only the right arrow shows.
        if (wrapSelection || languages.Count <= 1)
        {
            SetButtonsActive(languages.Count > 1, languages.Count > 1);
            return;
        }

        SetButtonsActive(index > 0, index < languages.Count - 1);
    }

    private void SetButtonsActive(bool leftActive, bool rightActive)
    {
        if (leftButton != null)
        {
            leftButton.gameObject.SetActive(leftActive);
            // Visibility depends on the position in the list, while interactable follows only
            // interactionEnabled.
            leftButton.interactable = interactionEnabled;
        }

        if (rightButton != null)
        {
            rightButton.gameObject.SetActive(rightActive);
            rightButton.interactable = interactionEnabled;
        }
    }
}
