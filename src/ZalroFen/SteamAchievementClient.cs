/*
 * Passes achievement unlocks to Steam through Steamworks.NET, keeping them in a pending set until
 * Steam accepts them. A persistent single instance is created after the first scene load, or on
 * the first Unlock, and it initializes Steam once in Awake. Unlock maps the internal name to a
 * Steam id, queues it and tries to flush the queue. While Steam is initialized, Update pumps Steam
 * callbacks and retries the flush every frame. Steam is shut down on quit or when the live
 * instance is destroyed, and only if Init succeeded.
 */
using System.Collections.Generic;
using UnityEngine;

using AppId_t = Steamworks.AppId_t;
using DllCheck = Steamworks.DllCheck;
using Packsize = Steamworks.Packsize;
using SteamAPI = Steamworks.SteamAPI;
using SteamUserStats = Steamworks.SteamUserStats;

namespace ZalroFen
{
    /// <summary>
    /// Steam の実績解除とローカル解除を接続する。
    ///
    /// Steam が初期化できない場合は解除要求を保留し、初期化後に Steam へ送信する。
    /// </summary>
    public sealed class SteamAchievementClient : MonoBehaviour
    {
        const uint AppId = 0u;

        /// <summary>
        /// Maps each internal name to its Steam achievement id. The ids do not all follow the enum
        /// names, so a new enum member needs its own entry here, or Unlock only logs a warning.
        /// </summary>
        static readonly Dictionary<AchievementMaster.AchieveName, string> AchievementIds = new()
        {
            { AchievementMaster.AchieveName.Achievement_Start_Level1, "Start_Level1" },
            { AchievementMaster.AchieveName.Achievement_Clear_Level1, "Clear_Level1" },
            { AchievementMaster.AchieveName.Achievement_Clear_Level2, "Clear_Level2" },
            { AchievementMaster.AchieveName.Achievement_Clear_Level3, "Clear_Level3" },
            { AchievementMaster.AchieveName.Achievement_Clear_Level4, "Clear_Level4" },
            { AchievementMaster.AchieveName.Achievement_Clear_Level5, "Clear_Level5" },
            { AchievementMaster.AchieveName.Achievement_Clear_Level6, "Clear_Level6" },
            { AchievementMaster.AchieveName.Achievement_Ending_Toilet_Level6, "Ending_Toilet_Level6" },
            { AchievementMaster.AchieveName.Achievement_Ending_ManyOrderCancel, "Ending_ManyOrderCancel" },
            { AchievementMaster.AchieveName.Achievement_Ending_ManyToilet, "Ending_ManyToilet" },
            { AchievementMaster.AchieveName.Achievement_Omorashi_TimeUpGiriGiri, "Ending_GiriGiriOut" },
            { AchievementMaster.AchieveName.Achievement_Clear_OshigamaMax, "Clear_GiriGiriSafe" },
            { AchievementMaster.AchieveName.Achievement_Ending_ManyWatchedGaman, "ManyWatchedGaman" },
            { AchievementMaster.AchieveName.Achievement_Toilet_OshigamaMax, "Toilet_GiriGiri" },
        };

        static SteamAchievementClient instance;

        /// <summary>
        /// Ids waiting to be sent. It is a HashSet, so unlocking the same achievement twice before
        /// a flush queues it once.
        /// </summary>
        readonly HashSet<string> pendingAchievementIds = new();
        nint userStats;
        bool steamInitialized;

        /// <summary>
        /// Runs after the first scene loads, so the client and Steam start up even before any
        /// unlock is requested.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            EnsureInstance();
        }

        /// <summary>
        /// 指定した内部実績名を Steam 上でも解除する。AchievementsData から呼び出す。
        /// </summary>
        public static void Unlock(AchievementMaster.AchieveName achieveName)
        {
            if (!AchievementIds.TryGetValue(achieveName, out string steamAchievementId))
            {
                Debug.LogWarning($"Steam achievement mapping is missing for {achieveName}.");
                return;
            }

            EnsureInstance();
            // The id is queued before the flush, so an unlock made while Steam is unavailable is
            // kept rather than dropped.
            instance.pendingAchievementIds.Add(steamAchievementId);
            instance.TryFlushPendingAchievements();
        }

        static void EnsureInstance()
        {
            if (instance != null)
            {
                return;
            }

            // AddComponent runs Awake right away, which sets instance and calls InitializeSteam.
            // The assignment below stores the same object.
            GameObject eventObject = new GameObject(nameof(SteamAchievementClient));
            DontDestroyOnLoad(eventObject);
            instance = eventObject.AddComponent<SteamAchievementClient>();
        }

        void Awake()
        {
            // A duplicate placed in a scene removes its whole GameObject, and the first instance
            // is kept.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;
            DontDestroyOnLoad(gameObject);
            InitializeSteam();
        }

        void Update()
        {
            if (!steamInitialized)
            {
                return;
            }

            // RunCallbacks must be called regularly for Steamworks to deliver callbacks. The flush
            // after it retries anything still pending.
            SteamAPI.RunCallbacks();
            TryFlushPendingAchievements();
        }

        void OnApplicationQuit()
        {
            ShutdownSteam();
        }

        void OnDestroy()
        {
            // Only the live instance shuts Steam down, so destroying a duplicate leaves Steam
            // running.
            if (instance == this)
            {
                ShutdownSteam();
                instance = null;
            }
        }

        void InitializeSteam()
        {
            try
            {
                // A failing check or a missing DLL leaves steamInitialized false. That turns
                // Update, the flush and the shutdown into no-ops.
                if (!Packsize.Test())
                {
                    Debug.LogWarning("Steamworks.NET Packsize test failed. Steam achievements will be skipped.");
                    return;
                }

                if (!DllCheck.Test())
                {
                    Debug.LogWarning("Steamworks.NET DllCheck failed. Steam achievements will be skipped.");
                    return;
                }

                // Steam クライアント経由で起動していない場合、Steam 側の再起動要求を処理する。
                if (SteamAPI.RestartAppIfNecessary((AppId_t)AppId))
                {
                    Debug.Log("Restarting through Steam client.");
                    Application.Quit();
                    return;
                }

                steamInitialized = SteamAPI.Init();

                if (!steamInitialized)
                {
                    Debug.LogWarning("SteamAPI.Init failed. Steam achievements will be skipped.");
                }
            }
            catch (System.DllNotFoundException)
            {
                Debug.LogWarning("steam_api64.dll was not found. Steam achievements will be skipped.");
                steamInitialized = false;
            }
            catch (System.EntryPointNotFoundException exception)
            {
                Debug.LogWarning($"Steam API entry point was not found: {exception.Message}");
                steamInitialized = false;
            }
        }

        void ShutdownSteam()
        {
            if (!steamInitialized)
            {
                return;
            }

            SteamAPI.Shutdown();
            steamInitialized = false;
        }

        void TryFlushPendingAchievements()
        {
            if (!steamInitialized || pendingAchievementIds.Count == 0)
            {
                return;
            }

            // The ids are copied to an array first because the set is modified inside the loop.
            // StoreStats is called after each successful SetAchievement. An id whose
            // SetAchievement returns false stays queued for the next frame's retry.
            string[] ids = new string[pendingAchievementIds.Count];
            pendingAchievementIds.CopyTo(ids);

            foreach (string id in ids)
            {
                if (SteamUserStats.SetAchievement(id))
                {
                    SteamUserStats.StoreStats();
                    pendingAchievementIds.Remove(id);
                }
            }
        }
    }
}
