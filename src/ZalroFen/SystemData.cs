/*
 * Holds the settings and unlock progress kept across plays as public fields with defaults, and
 * clamps level numbers to the playable range.
 */
using UnityEngine;

namespace ZalroFen
{
    /// <summary>
    /// プレイをまたいで残る設定と解放状況。DataManager が ES3 で保存する。
    /// </summary>
    [System.Serializable]
    public class SystemData
    {
        public const int MaxPlayableLevel = 6;

        /// <summary>
        /// 解放済みの最大レベル
        /// </summary>
        public int maxLevel = 1;

        // オプション
        public bool m_ignoreTimeLimitGameOver;
        public bool m_invincibleMode;

        /// <summary>
        /// I2 の言語コード。空なら I2 の既定の言語のまま。
        /// </summary>
        public string m_language = string.Empty;

        // 音量（0〜1）
        public float m_bgmVolume = 1f;
        public float m_seVolume = 1f;
        public float m_envVolume = 1f;
        public float m_voiceVolume = 1f;

        /// <summary>
        /// Mathf.Clamp keeps the value within 1 to MaxPlayableLevel: 0 gives 1, 4 stays 4, 9 gives
        /// 6. ClampUnlockedLevel below does the same for a stored maxLevel.
        /// </summary>
        public static int ClampPlayableLevel(int level)
        {
            return Mathf.Clamp(level, 1, MaxPlayableLevel);
        }

        public static int ClampUnlockedLevel(int maxLevel)
        {
            return Mathf.Clamp(maxLevel, 1, MaxPlayableLevel);
        }
    }
}
