// Stand-in for I2 Localization (I2.Loc): terms and languages read from Resources/I2Languages.csv (header "Key,Japanese [ja],English [en]").
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;

namespace I2.Loc
{
    public static class LocalizationManager
    {
        static readonly List<string> names = new List<string>(), codes = new List<string>();
        static readonly Dictionary<string, string[]> terms = new Dictionary<string, string[]>();
        static int current;

        public static event Action OnLocalizeEvent;

        static LocalizationManager()
        {
            var rows = GoogleSheets.Csv.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "I2Languages.csv")));
            // Language columns: "Name [code]".
            for (int c = 1; c < rows[0].Length; c++)
            {
                string h = rows[0][c];
                int b = h.IndexOf('[');
                names.Add(h.Substring(0, b).Trim());
                codes.Add(h.Substring(b + 1).TrimEnd(']', ' '));
            }
            for (int r = 1; r < rows.Count; r++) terms[rows[r][0]] = rows[r][1..];
        }

        public static string CurrentLanguage
        {
            get => names.Count > 0 ? names[current] : null;
            set => Select(names.IndexOf(value));
        }

        public static string CurrentLanguageCode
        {
            get => codes.Count > 0 ? codes[current] : null;
            set => Select(codes.IndexOf(value));
        }

        static void Select(int index)
        {
            if (index < 0 || index == current) return; // unknown languages are ignored
            current = index;
            OnLocalizeEvent?.Invoke();
        }

        public static List<string> GetAllLanguages(bool SkipDisabled) => new List<string>(names);

        // The translation in the current language; null for an unknown term.
        // With applyParameters, "{[NAME]}" is filled from the LocalizationParamsManager on localParametersRoot.
        public static string GetTranslation(string Term, bool FixForRTL = true, int maxLineLengthAfterFix = 0, bool ignoreRTLnumbers = true,
            bool applyParameters = false, GameObject localParametersRoot = null, string overrideLanguage = null, bool allowLocalizedParameters = true)
        {
            if (!terms.TryGetValue(Term, out var t)) return null;
            var pm = applyParameters ? localParametersRoot.GetComponent<LocalizationParamsManager>() : null;
            return pm != null ? pm.Apply(t[current]) : t[current];
        }
    }

    // Relabels the TMP text of its GameObject with its term, now and on every language change.
    public class Localize : MonoBehaviour
    {
        public string Term;

        public void OnLocalize() =>
            GetComponent<TMP_Text>().text = LocalizationManager.GetTranslation(Term, applyParameters: true, localParametersRoot: gameObject);

        void OnEnable()
        {
            LocalizationManager.OnLocalizeEvent += OnLocalize;
            OnLocalize();
        }

        void OnDisable() => LocalizationManager.OnLocalizeEvent -= OnLocalize;
    }

    // Parameters "{[NAME]}" of the Localize on the same GameObject.
    public class LocalizationParamsManager : MonoBehaviour
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        // localize: relabel the Localize's text at once.
        public void SetParameterValue(string ParamName, string ParamValue, bool localize)
        {
            values[ParamName] = ParamValue;
            if (localize) GetComponent<Localize>().OnLocalize();
        }

        internal string Apply(string s)
        {
            foreach (var kv in values) s = s.Replace("{[" + kv.Key + "]}", kv.Value);
            return s;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TermsPopup : Attribute
    {
        public TermsPopup(string filter) { }
    }
}
