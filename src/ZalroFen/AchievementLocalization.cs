/*
 * Builds localized achievement texts by looking up I2 Localization terms under the Achievement
 * prefix. When a term has no translation, it falls back to the master's own name or explanation,
 * or to a built-in Japanese string.
 */
namespace ZalroFen
{
    public static class AchievementLocalization
    {
        const string TermPrefix = "Achievement";

        public static string GetDisplayName(AchievementMaster master)
        {
            return GetTranslatedText($"{TermPrefix}/{master.achieveName}_Name", master.displayName);
        }

        public static string GetExplain(AchievementMaster master)
        {
            return GetTranslatedText($"{TermPrefix}/{master.achieveName}_Explain", master.explain);
        }

        public static string GetHiddenNameText()
        {
            return GetTranslatedText($"{TermPrefix}/HiddenName", "秘密の実績");
        }

        public static string GetHiddenExplainText()
        {
            return GetTranslatedText($"{TermPrefix}/HiddenExplain", "この実績の詳細はアンロック時に解放される");
        }

        public static string GetUnlockedDateText(string year, string month, string day, string hour, string minute)
        {
            // The format's placeholders 0 to 4 receive year, month, day, hour and minute, in that
            // order.
            string format = GetTranslatedText($"{TermPrefix}/UnlockedDateFormat", "アンロックした日: {0}年{1}月{2}日 {3}:{4}");
            return string.Format(format, year, month, day, hour, minute);
        }

        static string GetTranslatedText(string term, string fallback)
        {
            string result = I2.Loc.LocalizationManager.GetTranslation(term);
            // Empty text, or text equal to the term itself, counts as untranslated, and the
            // fallback is returned instead.
            return string.IsNullOrEmpty(result) || result == term ? fallback : result;
        }
    }
}
