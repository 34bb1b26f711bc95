namespace ZalroFen
{
    /// <summary>
    /// 1プレイ分のデータ。DataManager が ES3 で保存する。
    /// </summary>
    [System.Serializable]
    public class PlayData
    {
        /// <summary>
        /// 催眠レベル（1〜SystemData.MaxPlayableLevel）
        /// </summary>
        public int level = 1;
    }
}
