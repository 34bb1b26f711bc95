namespace ZalroFen
{
    /// <summary>
    /// PlayData と SystemData を保持し、ES3 で読み書きする。
    /// </summary>
    public static class DataManager
    {
        const string PlayDataKey = "PlayData";
        const string SystemDataKey = "SystemData";

        /// <summary>
        /// Null until the first load; readers before GameDriver.Awake check for that.
        /// </summary>
        public static PlayData PlayData { get; private set; }
        public static SystemData SystemData { get; private set; }

        public static void LoadPlayData()
        {
            PlayData = ES3.Load(PlayDataKey, new PlayData()) ?? new PlayData();
        }

        /// <summary>
        /// The saved language code is handed back to I2; an empty code leaves I2's language as it is.
        /// </summary>
        public static void LoadSystemData()
        {
            SystemData = ES3.Load(SystemDataKey, new SystemData()) ?? new SystemData();

            if (string.IsNullOrEmpty(SystemData.m_language))
            {
                return;
            }

            I2.Loc.LocalizationManager.CurrentLanguageCode = SystemData.m_language;
        }

        public static void SavePlayData()
        {
            ES3.Save(PlayDataKey, PlayData);
        }

        public static void SaveSystemData()
        {
            ES3.Save(SystemDataKey, SystemData);
        }

        /// <summary>
        /// Starts a fresh PlayData for the next run, optionally carrying over the level and saving it.
        /// </summary>
        public static void ResetPlayDataForNewRun(bool keepLevel, bool save)
        {
            PlayData next = new PlayData();
            if (keepLevel)
            {
                next.level = PlayData.level;
            }

            PlayData = next;

            if (save)
            {
                SavePlayData();
            }
        }
    }
}
