/*
 * Shows a line of text through a MessageSpeaker and can close it automatically. Show picks a
 * random non-blank key, falling back to a legacy key, and resolves it through I2 Localization with
 * the inline message as fallback. It can clear the speaker and set its voice first, then speaks
 * the text as a typewriter or instantly. With AfterSeconds, it schedules an auto-close task on a
 * token source that Show, Close and OnDestroy cancel, so only the latest schedule can fire.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Serialization;
using ZalroFen;

public sealed class MessageAction : MonoBehaviour
{
    /// <summary>
    /// Only AfterSeconds schedules anything. Manual and DontClose both stay open until Close runs
    /// or a later Show clears the speaker.
    /// </summary>
    public enum CloseTiming
    {
        Manual,          // コードから閉じるまで開いたままにする
        AfterSeconds,    // 指定秒後に閉じる
        DontClose        // 永続表示
    }

    public enum ShowMode
    {
        Typewriter, // 文字送り風
        Instant     // 即時表示
    }

    [Header("対象")]
    [SerializeField] private MessageSpeaker speaker;

    [Header("メッセージ")]
    [SerializeField] private bool setVoice = true;
    [SerializeField] private TypewriterSeVoiceProfile.VoiceActor voice;
    [SerializeField] private ShowMode showMode = ShowMode.Typewriter;
    /// <summary>
    /// FormerlySerializedAs loads data saved under the old name "localizationKey" into this hidden
    /// field. GetRandomLocalizationKey uses it when the list yields no key.
    /// </summary>
    [FormerlySerializedAs("localizationKey")]
    [SerializeField, HideInInspector] private string legacyLocalizationKey;
    [SerializeField, I2.Loc.TermsPopup("")] private System.Collections.Generic.List<string> localizationKeys = new System.Collections.Generic.List<string>();
    [SerializeField, TextArea] private string message;
    [SerializeField] private bool suppressWhileTimelinePlaying = false;

    [Header("挙動")]
    [Tooltip("表示前に今出てるメッセージを一旦閉じる")]
    [SerializeField] private bool clearBeforeShow = true;

    [Header("閉じる設定")]
    [SerializeField] private CloseTiming closeTiming = CloseTiming.AfterSeconds;
    [SerializeField, Min(0)] private float closeAfterSeconds = 2.0f;

    // 途中キャンセル用
    private CancellationTokenSource cts;

    private void OnDestroy()
    {
        cts?.Cancel();
        cts?.Dispose();
        cts = null;
    }

    /// <summary>
    /// メッセージ表示（Behavior Designerのアクションから呼ぶ想定）
    /// </summary>
    public void Show()
    {
        // 以前のAutoCloseタスクは止める
        CancelAutoClose();

        // The earlier timer is already cancelled here, so even a suppressed call stops a pending
        // auto-close of the previous message.
        if (suppressWhileTimelinePlaying && PlayableDirectorManager.IsTimelinePlaying)
            return;

        if (speaker == null)
        {
            Debug.LogWarning("MessageAction: speaker が未設定です", this);
            return;
        }

        if (clearBeforeShow)
        {
            speaker.Clear();
        }

        if(setVoice)
        {
            speaker.SetVoice(voice);
        }

        // Example: with keys ["", "greet"], "greet" is always chosen. Its translation is used if
        // I2 has one; otherwise the inline message, or "greet" itself if the message is empty.
        string text = ResolveMessage(GetRandomLocalizationKey(), message);

        if (showMode == ShowMode.Instant)
        {
            speaker.SpeakInstant(text);
        }
        else
        {
            speaker.Speak(text);
        }

        // 閉じる予約
        if (closeTiming == CloseTiming.AfterSeconds)
        {
            // The previous source was disposed by CancelAutoClose, so each Show owns a fresh one.
            cts = new CancellationTokenSource();
            AutoCloseAsync(closeAfterSeconds, cts.Token).Forget();
        }
    }

    /// <summary>
    /// メッセージを閉じる（Behavior Designerのアクションから呼ぶ想定）
    /// </summary>
    public void Close()
    {
        // 手動クローズ時もタイマーを止める
        CancelAutoClose();

        if (speaker == null) return;

        speaker.Clear();
    }

    private void CancelAutoClose()
    {
        cts?.Cancel();
        cts?.Dispose();
        cts = null;
    }

    private async UniTaskVoid AutoCloseAsync(float seconds, CancellationToken token)
    {
        // 0秒指定なら即クリア
        if (seconds <= 0f)
        {
            speaker.Clear();
            return;
        }

        // Cancellation makes Delay throw, which skips the Clear below.
        await UniTask.Delay(
            System.TimeSpan.FromSeconds(seconds),
            cancellationToken: token
        );

        speaker.Clear();
    }

    //MessageManagerにローカライズキーの処理がないので、ここで。
    private static string ResolveMessage(string key, string fallback)
    {
        if (string.IsNullOrWhiteSpace(key)) return fallback ?? string.Empty;

        // I2側で未登録なら fallback を使う
        var translated = I2.Loc.LocalizationManager.GetTranslation(key, true, 0, true, false);
        // An empty result, or one equal to the key, is treated as an unregistered term.
        if (!string.IsNullOrEmpty(translated) && translated != key)
            return translated;

        // With no fallback text, the raw key is shown so the speaker still displays something.
        return string.IsNullOrEmpty(fallback) ? key : fallback;
    }

    private string GetRandomLocalizationKey()
    {
        if (localizationKeys != null && localizationKeys.Count > 0)
        {
            // Null or whitespace entries are filtered out so they can never be picked.
            var validKeys = new System.Collections.Generic.List<string>(localizationKeys.Count);
            for (int i = 0; i < localizationKeys.Count; i++)
            {
                string key = localizationKeys[i];
                if (!string.IsNullOrWhiteSpace(key))
                    validKeys.Add(key);
            }

            if (validKeys.Count > 0)
            {
                // The int overload of Random.Range excludes the upper bound, so the index runs
                // from 0 to Count - 1.
                int index = Random.Range(0, validKeys.Count);
                return validKeys[index];
            }
        }

        // The legacy key may be blank, in which case ResolveMessage returns the inline message.
        return legacyLocalizationKey;
    }

}
