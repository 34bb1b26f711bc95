/*
 * Shows pop-up notices for unlocked achievements from one persistent instance that static callers
 * reach through Instance. Each call builds a notice from the prefab, fills it from the master and
 * places it in a vertical slot. One sequence then slides it up, holds it for three seconds, fades
 * it out and destroys the oldest notice in the list. Every notice uses the same timings, so each
 * callback removes the notice that has just faded.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

namespace ZalroFen
{
    public class AchievementNotificationManager : MonoBehaviour
    {
        public static AchievementNotificationManager Instance { get; private set; }
        [SerializeField] private AchievementNotification notificationPrefab;
        private List<AchievementNotification> notificationQueue = new List<AchievementNotification>();
        private int nextSlot;

        private float notificationHeight;
        /// <summary>
        /// Read from the prefab's RectTransform on first use and cached. A measured height of 0
        /// counts as unset, so it is read again on the next call.
        /// </summary>
        private float NotificationHeight
        {
            get
            {
                if (notificationHeight == 0)
                {
                    notificationHeight = notificationPrefab.GetComponent<RectTransform>().rect.height;
                }

                return notificationHeight;
            }
        }
        
        void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
                DontDestroyOnLoad(this);
            }
            else
            {
                Destroy(this);
            }
        }

        /// <summary>
        /// 実績通知を表示する
        /// </summary>
        /// <param name="achieveName">表示するアチーブメントの名前</param>
        public static void ShowNotification(AchievementMaster.AchieveName achieveName)
        {
            // Returns quietly when no manager exists yet, so unlocks made before it is created
            // show no notice.
            if (!AchievementsData.IsEnabled || Instance == null)
            {
                return;
            }

            SoundManager.PlaySE(SoundManager.SE.Achievement_Unlock);

            // The notice is created before the master lookup. A missing master destroys it again,
            // and no slot is used.
            var notification = Instantiate(Instance.notificationPrefab, Instance.transform);

            var master = MasterManager.Instance.AchievementMasters.GetMaster(achieveName);

            if (master == null)
            {
                Debug.Log($"{achieveName} not found.");
                Destroy(notification.gameObject);
                return;
            }
            notification.icon.sprite = master.activeIcon;
            notification.nameTextUGUI.text = AchievementLocalization.GetDisplayName(master);
            notification.explainTextUGUI.text = AchievementLocalization.GetExplain(master);

            // The notice slides in from 20 units below its slot; each slot is one prefab height
            // above the last. Slots keep climbing while any notice is shown, so a new one never
            // lands on a notice still visible, and start from the bottom once all are gone.
            int slot = Instance.notificationQueue.Count == 0 ? 0 : Instance.nextSlot;
            Instance.nextSlot = slot + 1;
            // Example with a height of 80: slot 2 slides from y=140 up to y=160.
            Vector2 hidePos = new Vector2(0, slot * Instance.NotificationHeight - 20);
            Vector2 pos = new Vector2(0, slot * Instance.NotificationHeight);
            RectTransform rt = notification.GetComponent<RectTransform>();
            CanvasGroup cg = notification.GetComponent<CanvasGroup>();

            rt.anchoredPosition = hidePos;
            Sequence seq = DOTween.Sequence();
            seq.Append(rt.DOAnchorPos(pos, 0.2f))
                .AppendInterval(3f)
                .Append(cg.DOFade(0f, 0.2f))
                .AppendCallback(() => Instance.HideOldestNotification())
                .SetUpdate(true);

            // The notice is added only after its sequence is set up. The list count decides
            // whether the next notice restarts at slot 0.
            Instance.notificationQueue.Add(notification);
        }

        private void HideOldestNotification()
        {
            if (notificationQueue.Count > 0)
            {
                Destroy(notificationQueue[0].gameObject);
                notificationQueue.RemoveAt(0);
            }
        }
    }
}
