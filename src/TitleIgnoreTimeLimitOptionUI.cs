/*
 * Lets the title options screen flip the saved flag
 * DataManager.SystemData.m_ignoreTimeLimitGameOver. Either arrow button or either bound input
 * action calls ToggleValue, so left and right both invert the flag; the new value is written,
 * saved, sounded and redrawn. OnEnable hooks the buttons, the localization event and the input
 * actions and then redraws; OnDisable removes each of those hooks. UpdateView shows the localized
 * on/off text and keeps both buttons visible, with their interactable state following
 * interactionEnabled.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using ZalroFen;


/// <summary>
/// タイトルのオプションから「時間切れでゲームオーバーにならない」設定を切り替えるノブ。
/// 左キー、右キーで true / false を切り替える。
/// </summary>
public sealed class TitleIgnoreTimeLimitOptionUI : MonoBehaviour, IInitializable
{
    /// <summary>
    /// Localization terms that UpdateView picks between for the on and off states.
    /// </summary>
    private const string ActiveLocalizationKey = "UI/IgnoreTimeLimit_Active";
    private const string InactiveLocalizationKey = "UI/IgnoreTimeLimit_Inactive";

    [Header("矢印ボタン")]
    [SerializeField] private Button leftButton;
    [SerializeField] private Button rightButton;

    [Header("表示")]
    [SerializeField] private TextMeshProUGUI stateText;

    [Header("入力")]
    [SerializeField] private bool allowInputAction = true;
    [SerializeField] private InputActionReference leftAction;
    [SerializeField] private InputActionReference rightAction;

    /// <summary>
    /// Records whether this component switched the action on, so UnbindInputActions disables only
    /// actions it enabled itself and leaves actions enabled elsewhere running.
    /// </summary>
    private bool enabledLeftActionByThis;
    private bool enabledRightActionByThis;
    /// <summary>
    /// When false, ToggleValue ignores every press and both buttons are drawn non-interactable; it
    /// changes only through SetInteractionEnabled.
    /// </summary>
    private bool interactionEnabled = true;

    public void Init()
    {
        RefreshFromData();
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

        // Subscribing here lets the label be re-translated when the language changes while the
        // option is shown.
        I2.Loc.LocalizationManager.OnLocalizeEvent += HandleLocalizeEvent;
        BindInputActions();
        // Redraws on every enable, because the stored flag may have changed while the component
        // was disabled.
        RefreshFromData();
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

        I2.Loc.LocalizationManager.OnLocalizeEvent -= HandleLocalizeEvent;
        // Runs even when allowInputAction is false; removing a handler that was never added has no
        // effect on the action.
        UnbindInputActions();
    }

    /// <summary>
    /// Redraws at once, so the buttons' interactable state matches the new setting.
    /// </summary>
    public void SetInteractionEnabled(bool enabled)
    {
        interactionEnabled = enabled;
        UpdateView(GetCurrentValue());
    }

    public void RefreshFromData()
    {
        UpdateView(GetCurrentValue());
    }
    private void HandleLocalizeEvent()
    {
        UpdateView(GetCurrentValue());
    }

    private void OnClickLeft()
    {
        ToggleValue();
    }

    private void OnClickRight()
    {
        ToggleValue();
    }

    private void OnInputLeft(InputAction.CallbackContext context)
    {
        ToggleValue();
    }

    private void OnInputRight(InputAction.CallbackContext context)
    {
        ToggleValue();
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

            // An action that other code has already enabled is left as it is, and it will not be
            // disabled when this component unbinds.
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

    private void ToggleValue()
    {
        // With no SystemData loaded nothing can be stored; GetCurrentValue reports false in that
        // case.
        if (!interactionEnabled || DataManager.SystemData == null)
        {
            return;
        }

        // The next value is read from the stored data, not from the label, so every press inverts
        // whatever is saved.
        var nextValue = !GetCurrentValue();

        DataManager.SystemData.m_ignoreTimeLimitGameOver = nextValue;
        // Each press is saved right away, so the setting persists without a separate confirm step.
        DataManager.SaveSystemData();
        SoundManager.PlaySE(SoundManager.SE.Button_Select);

        // Passes the new value directly instead of reading the data back.
        UpdateView(nextValue);
    }

    private bool GetCurrentValue()
    {
        return DataManager.SystemData != null && DataManager.SystemData.m_ignoreTimeLimitGameOver;
    }

    private void UpdateView(bool isActive)
    {
        if (stateText != null)
        {
            var localizationKey = isActive
                ? ActiveLocalizationKey
                : InactiveLocalizationKey;

            // The text is fetched again on every redraw, which is how a language change picked up
            // by HandleLocalizeEvent replaces the label.
            stateText.text = I2.Loc.LocalizationManager.GetTranslation(localizationKey, true, 0, true, false, null, null, true);
        }

        if (leftButton != null)
        {
            // Both arrows stay shown in either state; only whether they can be clicked changes.
            leftButton.gameObject.SetActive(true);
            leftButton.interactable = interactionEnabled;
        }

        if (rightButton != null)
        {
            rightButton.gameObject.SetActive(true);
            rightButton.interactable = interactionEnabled;
        }
    }
}
