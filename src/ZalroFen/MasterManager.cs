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
            // A later duplicate destroys itself, so the first instance stays the only one.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
