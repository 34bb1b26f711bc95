/*
 * Shows a window that lists every achievement master in ascending order, one node each, with a
 * progress bar of unlocked entries over the total. Awake wires the open and close buttons. Open
 * reloads the saved unlock data, rebuilds all nodes and fades the window in. Close fades it out
 * and then deactivates the root. Both share one DOTween sequence field: each completes any running
 * fade before starting its own, and each fade's callback clears the field and re-enables the
 * opposite button. The fades use unscaled time, so they still run when the time scale is zero.
 */
using System;
using System.Linq;
using DG.Tweening;
using R3;
using UnityEngine;
using UnityEngine.UI;

namespace ZalroFen
{
    public class AchievementList : MonoBehaviour
    {
        /// <summary>
        /// 実績一覧ウィンドウのルートです。
        /// </summary>
        [SerializeField]
        GameObject root;
        [SerializeField]
        private CommonProgress progress;
        [SerializeField]
        private Transform nodeParent;
        [SerializeField]
        private AchievementNode nodePrefab;
        [SerializeField]
        private CanvasGroup windowCanvasGroup;
        [SerializeField]
        private Button openButton;
        [SerializeField]
        private Button closeButton;

        /// <summary>
        /// The running fade, or null once it has finished. Open and Close complete it before
        /// replacing it, so two fades don't run at once.
        /// </summary>
        private Sequence seq;

        void Awake()
        {
            root.SetActive(false);

            // IsEnabled and UseSteamAchievementsOnly are both true as AchievementsData defines
            // them, so this branch is taken. The open button is hidden and no click handlers are
            // subscribed.
            if (!AchievementsData.IsEnabled || AchievementsData.UseSteamAchievementsOnly)
            {
                if (openButton != null)
                {
                    openButton.gameObject.SetActive(false);
                }

                return;
            }

            if (openButton != null)
            {
                openButton.OnClickAsObservable().Subscribe(_ => Open());
            }

            if (closeButton != null)
            {
                closeButton.OnClickAsObservable().Subscribe(_ => Close());
            }
        }

        public void Open()
        {
            if (!AchievementsData.IsEnabled)
            {
                return;
            }

            SoundManager.PlaySE(SoundManager.SE.AchievementList_Open);

            AchievementsData achievementsData = new AchievementsData();
            achievementsData.LoadAchievements();

            var achievementMasters = MasterManager.Instance.AchievementMasters.datas.OrderBy(x => x.order);
            
            // Nodes from an earlier Open are destroyed first, so repeated opens never stack
            // duplicate rows.
            foreach (Transform node in nodeParent)
            {
                Destroy(node.gameObject);
            }

            progress.SetValue(achievementsData.datas.FindAll(x => x.unlock).Count, achievementMasters.Count());

            foreach (AchievementMaster masterData in achievementMasters)
            {
                // A master with no saved record gets a fresh AchievementData whose date is
                // DateTime.MinValue, and the node shows that as locked.
                AchievementData data = achievementsData.datas.Find(x => x.achieveName == masterData.achieveName);
                if (data == null)
                {
                    data = new AchievementData(masterData.achieveName);
                }
                var node = Instantiate(nodePrefab, nodeParent);
                node.Init(masterData, data.unlockDateTime);
            }

            if (seq != null)
            {
                seq.Complete();
            }

            if (openButton != null)
            {
                // The open button stays disabled until Close's fade completes and re-enables it.
                openButton.enabled = false;
            }
            windowCanvasGroup.alpha = 0;
            root.SetActive(true);

            seq = DOTween.Sequence();
            seq.Append(windowCanvasGroup.DOFade(1f, 0.2f)).OnComplete(() =>
            {
                seq = null;
                // 開いたら閉じるボタンを有効化する。
                if (closeButton != null)
                {
                    closeButton.enabled = true;
                }
            }).SetUpdate(true);
        }

        public void Close()
        {
            if (!AchievementsData.IsEnabled)
            {
                return;
            }

            SoundManager.PlaySE(SoundManager.SE.AchievementList_Close);

            if (seq != null)
            {
                seq.Complete();
            }

            if (closeButton != null)
            {
                closeButton.enabled = false;
            }
            windowCanvasGroup.alpha = 1;

            seq = DOTween.Sequence();
            seq.Append(windowCanvasGroup.DOFade(0f, 0.2f)).OnComplete(() =>
            {
                // 閉じる時にウィンドウを非表示にし、一覧を閉じたら開くボタンを有効化する。
                root.SetActive(false);
                seq = null;
                if (openButton != null)
                {
                    openButton.enabled = true;
                }
            }).SetUpdate(true);
        }
    }
}
