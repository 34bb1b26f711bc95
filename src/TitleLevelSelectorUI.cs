/*
 * Lets the player step a level between 1 and the unlocked maximum, using the left and right
 * buttons or the input actions, and stores the choice in DataManager.PlayData. Each step clamps
 * the stored level, plays a select sound, saves, and redraws the view. The label is filled through
 * a localization parameter when the label has a Localize component; otherwise the {LEVEL} token in
 * levelFormat is replaced. Digits become full-width when the language code starts with "ja".
 * OnEnable and OnDisable add and remove the button, localization and input subscriptions as a
 * pair, and Init caches the localization target before the first refresh.
 */
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using ZalroFen;

public sealed class TitleLevelSelectorUI : MonoBehaviour, IInitializable
{
    /// <summary>
    /// The same name serves as the localization parameter key and, wrapped in braces, as the token
    /// replaced in levelFormat.
    /// </summary>
    private const string LevelParamName = "LEVEL";

    [Header("矢印ボタン")]
    [SerializeField] private Button leftButton;
    [SerializeField] private Button rightButton;

    [Header("表示")]
    [SerializeField] private TextMeshProUGUI levelText;
    /// <summary>
    /// Used only when no LocalizationParamsManager is found or added on the label.
    /// </summary>
    [SerializeField] private string levelFormat = "催眠レベル:{LEVEL}";

    [Header("入力")]
    [SerializeField] private bool allowInputAction = true;
    [SerializeField] private InputActionReference leftAction;
    [SerializeField] private InputActionReference rightAction;

    /// <summary>
    /// Blocks ChangeLevel and sets the buttons' interactable flag, but does not hide the buttons.
    /// </summary>
    private bool interactionEnabled = true;
    /// <summary>
    /// These flags record whether this component enabled an action, so UnbindInputActions disables
    /// only actions it turned on and leaves actions enabled elsewhere running.
    /// </summary>
    private bool enabledLeftActionByThis;
    private bool enabledRightActionByThis;
    /// <summary>
    /// Filled lazily by CacheLocalizationTargets; while it is null, UpdateView writes plain text.
    /// </summary>
    private LocalizationParamsManager levelParamsManager;

    public void Init()
    {
        CacheLocalizationTargets();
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

        // Redrawing on a language change lets both the localized text and the digit width follow
        // the new language.
        LocalizationManager.OnLocalizeEvent += HandleLocalizeEvent;
        BindInputActions();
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

        LocalizationManager.OnLocalizeEvent -= HandleLocalizeEvent;
        UnbindInputActions();
    }

    /// <summary>
    /// Writes the clamped level back without saving: a stored 5 with an unlocked max of 3 becomes 3
    /// in memory only.
    /// </summary>
    public void RefreshFromData()
    {
        int current = Mathf.Clamp(GetCurrentLevel(), 1, GetUnlockedMaxLevel());
        SetCurrentLevel(current, false);
        UpdateView(current);
    }

    private void HandleLocalizeEvent()
    {
        RefreshFromData();
    }

    private void OnClickLeft()
    {
        ChangeLevel(-1);
    }

    private void OnClickRight()
    {
        ChangeLevel(1);
    }

    private void OnInputLeft(InputAction.CallbackContext _)
    {
        ChangeLevel(-1);
    }

    private void OnInputRight(InputAction.CallbackContext _)
    {
        ChangeLevel(1);
    }

    /// <summary>
    /// Redraws at once so the buttons' interactable state matches the new flag.
    /// </summary>
    public void SetInteractionEnabled(bool enabled)
    {
        interactionEnabled = enabled;
        UpdateView(Mathf.Clamp(GetCurrentLevel(), 1, GetUnlockedMaxLevel()));
    }

    /// <summary>
    /// With allowInputAction false nothing is bound, and UnbindInputActions then only removes
    /// handlers that were never added.
    /// </summary>
    private void BindInputActions()
    {
        if (!allowInputAction)
        {
            return;
        }

        InputAction left = leftAction != null ? leftAction.action : null;
        if (left != null)
        {
            left.performed += OnInputLeft;
            // An action that is already enabled is left as it is and is not marked as owned.
            if (!left.enabled)
            {
                left.Enable();
                enabledLeftActionByThis = true;
            }
        }

        InputAction right = rightAction != null ? rightAction.action : null;
        if (right != null)
        {
            right.performed += OnInputRight;
            if (!right.enabled)
            {
                right.Enable();
                enabledRightActionByThis = true;
            }
        }
    }

    private void UnbindInputActions()
    {
        InputAction left = leftAction != null ? leftAction.action : null;
        if (left != null)
        {
            left.performed -= OnInputLeft;
            if (enabledLeftActionByThis)
            {
                left.Disable();
                enabledLeftActionByThis = false;
            }
        }

        InputAction right = rightAction != null ? rightAction.action : null;
        if (right != null)
        {
            right.performed -= OnInputRight;
            if (enabledRightActionByThis)
            {
                right.Disable();
                enabledRightActionByThis = false;
            }
        }
    }

    /// <summary>
    /// At level 1, a step of -1 gives next 1, which equals current, so there is only a redraw with
    /// no sound or save. At level 2 with max 3, a step of +1 gives 3, which plays the sound, saves
    /// and redraws.
    /// </summary>
    private void ChangeLevel(int step)
    {
        if (!interactionEnabled)
        {
            return;
        }

        int unlockedMaxLevel = GetUnlockedMaxLevel();
        int current = Mathf.Clamp(GetCurrentLevel(), 1, unlockedMaxLevel);
        int next = Mathf.Clamp(current + step, 1, unlockedMaxLevel);
        if (next == current)
        {
            UpdateView(current);
            return;
        }

        SoundManager.PlaySE(SoundManager.SE.Button_Select);
        SetCurrentLevel(next, true);
        UpdateView(next);
    }

    private int GetCurrentLevel()
    {
        // Without play data the level reads as 1.
        if (DataManager.PlayData == null)
        {
            return 1;
        }

        return DataManager.PlayData.level;
    }

    private void SetCurrentLevel(int level, bool save)
    {
        if (DataManager.PlayData != null)
        {
            // This is clamped again, so callers cannot store a level outside [1, unlocked max].
            DataManager.PlayData.level = Mathf.Clamp(level, 1, GetUnlockedMaxLevel());
        }

        // SavePlayData is called whenever save is true, even if PlayData is null.
        if (save)
        {
            DataManager.SavePlayData();
        }
    }

    /// <summary>
    /// The left button is hidden at level 1 and the right button at the unlocked max, while both
    /// stay interactable as long as interaction is enabled.
    /// </summary>
    private void UpdateView(int level)
    {
        string levelValue = ToFullWidthNumber(level);
        if (levelText != null)
        {
            // Because the cache is filled here, the label still uses the localization path if
            // UpdateView runs before Init.
            CacheLocalizationTargets();
            if (levelParamsManager != null)
            {
                levelParamsManager.SetParameterValue(LevelParamName, levelValue, localize: true);
            }
            else
            {
                levelText.text = levelFormat.Replace("{" + LevelParamName + "}", levelValue);
            }
        }

        if (leftButton != null)
        {
            leftButton.gameObject.SetActive(level > 1);
            leftButton.interactable = interactionEnabled;
        }

        if (rightButton != null)
        {
            rightButton.gameObject.SetActive(level < GetUnlockedMaxLevel());
            rightButton.interactable = interactionEnabled;
        }
    }

    /// <summary>
    /// Without system data the limit falls back to SystemData.MaxPlayableLevel; otherwise the
    /// stored maxLevel goes through ClampUnlockedLevel.
    /// </summary>
    private static int GetUnlockedMaxLevel()
    {
        if (DataManager.SystemData == null)
        {
            return SystemData.MaxPlayableLevel;
        }

        return SystemData.ClampUnlockedLevel(DataManager.SystemData.maxLevel);
    }

    /// <summary>
    /// The lookup stops once a manager is cached. A manager is added only when the label has a
    /// Localize component; otherwise the field stays null and the lookup repeats on each call.
    /// </summary>
    private void CacheLocalizationTargets()
    {
        if (levelText == null || levelParamsManager != null)
        {
            return;
        }

        levelParamsManager = levelText.GetComponent<LocalizationParamsManager>();
        if (levelParamsManager == null && levelText.GetComponent<Localize>() != null)
        {
            levelParamsManager = levelText.gameObject.AddComponent<LocalizationParamsManager>();
        }
    }

    /// <summary>
    /// A null language code counts as empty and gives ASCII digits. Under "ja", 12 becomes "１２",
    /// while non-digit characters such as '-' are copied unchanged.
    /// </summary>
    private static string ToFullWidthNumber(int value)
    {
        string currentCode = LocalizationManager.CurrentLanguageCode ?? string.Empty;
        if (!currentCode.StartsWith("ja"))
        {
            return value.ToString();
        }

        string source = value.ToString();
        System.Text.StringBuilder builder = new System.Text.StringBuilder(source.Length);
        for (int i = 0; i < source.Length; i++)
        {
            char c = source[i];
            if (c >= '0' && c <= '9')
            {
                // '0'(U+0030)から '9'(U+0039) まで、日本語全角数字は '０'(U+FF10) から
                builder.Append((char)(0xFF10 + (c - '0')));
            }
            else
            {
                builder.Append(c);
            }
        }

        return builder.ToString();
    }
}
