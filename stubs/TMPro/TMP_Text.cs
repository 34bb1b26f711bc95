// Stand-in for TextMesh Pro (TMPro): a UI text whose character info is laid out from its text, rich-text tags stripped.
using UnityEngine.UI;

namespace TMPro
{
    public struct TMP_CharacterInfo
    {
        public char character;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
    }

    public abstract class TMP_Text : Graphic
    {
        string m_text = string.Empty;
        readonly TMP_TextInfo m_info = new TMP_TextInfo();

        // The mesh (here: the character info) is rebuilt on every change, as TMP does before the frame renders.
        public string text
        {
            get => m_text;
            set { m_text = value ?? string.Empty; ForceMeshUpdate(); }
        }

        public TMP_TextInfo textInfo => m_info;

        public void ForceMeshUpdate()
        {
            var chars = new System.Collections.Generic.List<TMP_CharacterInfo>(m_text.Length);
            for (int i = 0; i < m_text.Length; i++)
            {
                int tag = TagLength(m_text, i);
                if (tag > 0) { i += tag - 1; continue; }
                chars.Add(new TMP_CharacterInfo { character = m_text[i] });
            }
            m_info.characterInfo = chars.ToArray();
            m_info.characterCount = chars.Count;
        }

        // Length of a rich-text tag "<...>" starting at i, 0 when there is none.
        internal static int TagLength(string s, int i)
        {
            if (s[i] != '<') return 0;
            for (int j = i + 1; j < s.Length; j++)
            {
                if (s[j] == '<') return 0;
                if (s[j] == '>') return j - i + 1;
            }
            return 0;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
