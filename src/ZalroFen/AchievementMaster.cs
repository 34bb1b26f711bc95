/*
 * Holds one achievement's definition: its identity, two icons, display texts and sort order. Three
 * flags decide which parts are concealed while the achievement is still locked. The class is
 * serializable, so a list of it can sit inside a ScriptableObject asset.
 */
using UnityEngine;

namespace ZalroFen
{
    [System.Serializable]
    public class AchievementMaster
    {
        [System.Serializable]
        public enum AchieveName
        {
            /// <summary>
            /// Values start at 1, so 0 is not a defined member.
            /// </summary>
            Achievement_Start_Level1 = 1,
            Achievement_Clear_Level1,
            Achievement_Clear_Level2,
            Achievement_Clear_Level3,
            Achievement_Clear_Level4,
            Achievement_Clear_Level5,
            Achievement_Clear_Level6,
            Achievement_Ending_Toilet_Level6,
            Achievement_Ending_ManyOrderCancel,
            Achievement_Ending_ManyToilet,
            Achievement_Ending_ManyWatchedGaman,
            Achievement_Clear_OshigamaMax,
            Achievement_Omorashi_TimeUpGiriGiri,
            Achievement_Toilet_OshigamaMax,
        }

        public int id;
        public AchieveName achieveName = AchieveName.Achievement_Start_Level1;
        public Sprite activeIcon;
        public Sprite inactiveIcon;
        public string displayName;
        public string explain;
        public int order;

        public bool nameHide;
        public bool iconHide;
        public bool explainHide;
    }
}
