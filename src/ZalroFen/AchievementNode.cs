/*
 * Fills one achievement row from its master and unlock date. An unlocked entry shows its active
 * icon, its full texts and the formatted unlock time. A locked entry shows its name, icon and
 * explanation either normally or concealed, according to the master's hide flags.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ZalroFen
{
    public class AchievementNode : MonoBehaviour
    {
        [SerializeField] private Sprite hideIcon;
        public Image icon;
        public TMPro.TextMeshProUGUI nameTextUGUI;
        public TMPro.TextMeshProUGUI explainTextUGUI;
        public TMPro.TextMeshProUGUI unlockDateTextUGUI;

        /// <summary>
        /// 表示用データを setしつつ、アイコンの表示切替を行います
        /// </summary>
        /// <param name="master">リストのスロットに反映するマスターデータ</param>
        /// <param name="unlockDateTime">解除日付</param>
        public void Init(AchievementMaster master, System.DateTime unlockDateTime)
        {
            string displayName = AchievementLocalization.GetDisplayName(master);
            string explain = AchievementLocalization.GetExplain(master);

            // アンロック済みの時
            if (unlockDateTime != System.DateTime.MinValue)
            {
                icon.sprite = master.activeIcon;
                nameTextUGUI.text = displayName;
                explainTextUGUI.text = explain;
                // Each part is zero-padded to two digits, so 9:05 on 3 March gives "03" and
                // "09:05". The four-digit year is unaffected.
                unlockDateTextUGUI.text = AchievementLocalization.GetUnlockedDateText(
                    unlockDateTime.Year.ToString("00"), 
                    unlockDateTime.Month.ToString("00"),
                    unlockDateTime.Day.ToString("00"),
                    unlockDateTime.Hour.ToString("00"),
                    unlockDateTime.Minute.ToString("00"));

                return;
            }

            nameTextUGUI.text = master.nameHide ? AchievementLocalization.GetHiddenNameText() : displayName;
            icon.sprite = master.iconHide ? hideIcon : master.inactiveIcon;
            explainTextUGUI.text = master.explainHide ? AchievementLocalization.GetHiddenExplainText() : explain;

            unlockDateTextUGUI.text = "";
        }
    }
}
