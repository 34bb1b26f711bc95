/*
 * Keeps a scene-wide reference to the achievement master asset; Instance stays null until a
 * MasterManager wakes, then names the latest one.
 */
using UnityEngine;

namespace ZalroFen
{
    /// <summary>
    /// シーンに一つ置き、マスタデータアセットを参照させる。
    /// </summary>
    public class MasterManager : MonoBehaviour
    {
        public static MasterManager Instance { get; private set; }

        [SerializeField] private AchievementMasters achievementMasters;

        public AchievementMasters AchievementMasters => achievementMasters;

        void Awake()
        {
            Instance = this;
        }
    }
}
