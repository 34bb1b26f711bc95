/*
 * Keeps the local record of which achievements are unlocked and when, saved with ES3 under a
 * single key. Two static switches route the work. With UseSteamAchievementsOnly true, as defined
 * here, unlocking is handed to SteamAchievementClient and loading just clears the list, so the
 * local record stays empty. Otherwise an unlock marks the entry, stamps the local time, saves the
 * whole list and shows a notice.
 */
using System;
using System.Collections.Generic;

namespace ZalroFen
{
    /// <summary>
    /// 実績の解除状況を管理するクラス
    /// </summary>
    [Serializable]
    public class AchievementsData
    {
        const string AchievementDataKey = "AchievementData";

        public List<AchievementData> datas = new List<AchievementData>();

        public static bool IsEnabled => true;

        public static bool UseSteamAchievementsOnly => true;

        public void UnlockAchievement(int id)
        {
            AchievementMaster master = MasterManager.Instance.AchievementMasters.GetMaster(id);
            UnlockAchievement(master.achieveName);
        }

        /// <summary>
        /// 指定した名前の実績を解除する
        /// </summary>
        /// <param name="achieveName">実績の名前</param>
        public void UnlockAchievement(AchievementMaster.AchieveName achieveName)
        {
            if (!IsEnabled)
            {
                return;
            }

            if (UseSteamAchievementsOnly)
            {
                SteamAchievementClient.Unlock(achieveName);
                return;
            }

            // An already unlocked name returns here, so a repeat unlock neither changes its date
            // nor shows a second notice.
            if (datas.Exists(x => x.unlock && x.achieveName == achieveName))
            {
                return;
            }

            if (!datas.Exists(x => x.achieveName == achieveName))
            {
                AchievementData achievement = new AchievementData(achieveName);
                datas.Add(achievement);
            }

            // Find returns the first entry with this name, which exists by now because of the add
            // above.
            AchievementData data = datas.Find(x => x.achieveName == achieveName);
            data.unlock = true;
            data.unlockDateTime = DateTime.Now;

            ES3.Save(AchievementDataKey, datas);
            AchievementNotificationManager.ShowNotification(achieveName);
        }

        /// <summary>
        /// ES3 で保存されている実績データを読み込む
        /// </summary>
        public void LoadAchievements()
        {
            if (!IsEnabled)
            {
                datas.Clear();
                return;
            }

            if (UseSteamAchievementsOnly)
            {
                datas.Clear();
                return;
            }

            // When no save file exists yet, the current list is written first, so the load below
            // has data to read.
            if (!ES3.FileExists())
            {
                ES3.Save(AchievementDataKey, datas);
            }

            // The current list is the default returned when the key is absent. The loaded result
            // is then copied into a new list.
            var loadedDatas = ES3.Load(AchievementDataKey, datas);
            if (loadedDatas != null)
            {
                datas = new List<AchievementData>(loadedDatas);
            }
        }
    }

    /// <summary>
    /// 実績の解除状況を管理するクラス
    /// </summary>
    [Serializable]
    public class AchievementData
    {
        /// <summary>
        /// メモリ上に保存している実績の名前
        /// </summary>
        public AchievementMaster.AchieveName achieveName;

        /// <summary>
        /// 実績をアンロックしているかどうか
        /// </summary>
        public bool unlock;

        /// <summary>
        /// 実績をアンロックした日時
        /// </summary>
        public DateTime unlockDateTime = DateTime.MinValue;

        public AchievementData(AchievementMaster.AchieveName name)
        {
            achieveName = name;
        }
    }
}
