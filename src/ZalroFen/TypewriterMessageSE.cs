/*
 * Plays a typing sound each time the TextAnimator typewriter reveals a character, picking the
 * sound from a per-speaker profile. Init must run before text is shown. It finds the typewriter
 * and text, subscribes OnCharacter to onCharacterVisible and selects the default speaker. For each
 * revealed character, OnCharacter throttles by the profile's minimum delay and reads the character
 * back from the TMP text info. It then skips whitespace if the profile asks and plays the SE that
 * ChooseSe picks.
 */
using Febucci.TextAnimatorCore.Text;
using Febucci.TextAnimatorForUnity;
using TMPro;
using UnityEngine;

namespace ZalroFen
{
    [System.Serializable]
    public sealed class TypewriterSeVoiceProfile
    {
        public enum VoiceActor
        {
            Narrator,
            Senpai,
            Player,
            Customer,   // お客さんチャット等
        }
        public VoiceActor actor;

        [Header("SE（ADXキュー）")]
        public ZalroFen.SoundManager.SE normal;       // 通常文字1文字ごとに鳴らす
        public ZalroFen.SoundManager.SE punctuation;  // 。！？
        public ZalroFen.SoundManager.SE ellipsis;     // …or .

        [Header("管理")]
        [Min(0f)] public float minSoundDelay = 0.07f;
        public bool ignoreWhitespace = true;
    }

    /// <summary>
    /// TextAnimator(Typewriter)の onCharacterVisible を利用して「文字が現れた瞬間」にSEを鳴らす。
    /// </summary>
    [RequireComponent(typeof(TypewriterComponent))]
    public sealed class TypewriterMessageSE : MonoBehaviour, IInitializable
    {
        [Header("参照")]
        [SerializeField] private TMP_Text tmp;
        [SerializeField] private TypewriterComponent typewriter;

        [Header("ボイスプロファイル")]
        [SerializeField] private TypewriterSeVoiceProfile[] profiles;

        [Header("デフォルトボイス")]
        [SerializeField] private TypewriterSeVoiceProfile.VoiceActor defaultActor;

        private TypewriterSeVoiceProfile current;
        private float latestTimePlayed = -1f;

        public void Init()
        {
            if (typewriter == null)
                typewriter = GetComponent<TypewriterComponent>();

            if (tmp == null)
            {
                // TypewriterComponent は TMP を参照する設計なので、同じオブジェクトにある前提で拾う
                tmp = GetComponent<TMP_Text>();
                if (tmp == null)
                    tmp = GetComponentInChildren<TMP_Text>(true);
            }

            // 文字が見えた瞬間に呼ばれる
            typewriter.onCharacterVisible.AddListener(OnCharacter);

            SetVoice(defaultActor);
        }

        public void SetVoice(TypewriterSeVoiceProfile.VoiceActor actor)
        {
            // The first profile whose actor matches wins. If none matches, the first profile for
            // the default actor is used. If that is missing too, current stays null and the
            // typewriter runs silently.
            current = null;
            foreach (var p in profiles)
            {
                if (p.actor == actor)
                {
                    current = p;
                    break;
                }
            }

            if (current == null)
            {
                // フォールバック
                foreach (var p in profiles)
                {
                    if (p.actor == defaultActor)
                    {
                        current = p;
                        break;
                    }
                }
            }

            // Resetting to -1 lets the first character after a voice change sound immediately.
            latestTimePlayed = -1f;
        }

        private void OnCharacter(CharacterData data)
        {
            if (current == null) return;

            // 連打防止
            if (Time.time - latestTimePlayed <= current.minSoundDelay)
                return;

            // data.index をそのまま使うと「色分けタグが混ざるケース」などで index が invalid になり得るため
            // ここは安全に textInfo から拾い直す
            int idx = data.index;
            if (idx < 0) return;

            // If the text info does not yet cover this index, the mesh is rebuilt once. If it
            // still does not cover it, the character is skipped.
            if (tmp.textInfo == null || tmp.textInfo.characterCount <= idx)
            {
                tmp.ForceMeshUpdate();
                if (tmp.textInfo == null || tmp.textInfo.characterCount <= idx)
                    return;
            }

            char c = tmp.textInfo.characterInfo[idx].character;

            if (current.ignoreWhitespace && char.IsWhiteSpace(c))
                return;

            var se = ChooseSe(c);
            if (se == ZalroFen.SoundManager.SE.None)
                return;

            ZalroFen.SoundManager.PlaySE(se);
            latestTimePlayed = Time.time;
        }

        private ZalroFen.SoundManager.SE ChooseSe(char c)
        {
            // Order matters: '.' counts as an ellipsis, so a period plays the ellipsis sound. Each
            // special sound falls back to normal when set to None, and a None normal silences
            // ordinary characters.
            if (IsEllipsis(c) && current.ellipsis != ZalroFen.SoundManager.SE.None)
                return current.ellipsis;

            if (IsPunctuation(c) && current.punctuation != ZalroFen.SoundManager.SE.None)
                return current.punctuation;

            return current.normal;
        }

        private static bool IsPunctuation(char c)
            => c == '。' || c == '、' || c == '！' || c == '？' || c == '!' || c == '?' || c == ',' || c == ';' || c == ':';

        private static bool IsEllipsis(char c)
            => c == '…' || c == '.';
    }
}
