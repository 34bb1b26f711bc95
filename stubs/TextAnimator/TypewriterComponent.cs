// Stand-in for Text Animator's typewriter (Febucci): types a text out on the TMP text of its GameObject, one character per wait.
using Febucci.TextAnimatorCore.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Febucci.TextAnimatorCore.Text
{
    public struct CharacterData
    {
        public int index; // index among the visible (tag-stripped) characters
    }
}

namespace Febucci.TextAnimatorForUnity
{
    public class TypewriterComponent : MonoBehaviour
    {
        const float WaitForNormalChars = 0.04f; // seconds per character
        public UnityEvent<CharacterData> onCharacterVisible = new UnityEvent<CharacterData>();

        TMP_Text tmp;
        string source;   // text being typed, null when idle
        int rawPos;      // chars of source written so far
        int shown;       // visible chars written so far
        float timer;

        public void ShowText(string text)
        {
            tmp = GetComponent<TMP_Text>();
            if (tmp == null) return;
            source = text ?? string.Empty;
            rawPos = 0;
            shown = 0;
            timer = 0f;
            tmp.text = string.Empty;
        }

        void Update()
        {
            if (source == null) return;
            // Someone else wrote the text (e.g. an instant message or a clear): stop typing.
            if (tmp == null || tmp.text != source.Substring(0, rawPos)) { source = null; return; }

            timer += Time.deltaTime;
            while (timer >= 0f && rawPos < source.Length)
            {
                int tag = TMP_Text.TagLength(source, rawPos);
                if (tag > 0) { rawPos += tag; continue; }
                rawPos++;
                // Tags right after the character go out with it.
                while (rawPos < source.Length && TMP_Text.TagLength(source, rawPos) > 0) rawPos += TMP_Text.TagLength(source, rawPos);
                tmp.text = source.Substring(0, rawPos);
                timer -= WaitForNormalChars;
                onCharacterVisible.Invoke(new CharacterData { index = shown++ });
                if (source == null || tmp.text != source.Substring(0, rawPos)) { source = null; return; }
            }
            if (rawPos >= source.Length) source = null;
        }
    }
}
