/*
 * An asset holding the achievement master list. Both lookups run a linear Find, by id or by name,
 * and return the first match, or null when nothing matches.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZalroFen
{
    [CreateAssetMenu(fileName = "AchievementMasters", menuName = "ScriptableObjects/AchievementMasters")]
    public class AchievementMasters : MasterBase, IMasterContainer<AchievementMaster>
    {
        [SerializeField] public List<AchievementMaster> datas = new List<AchievementMaster>();
        public List<AchievementMaster> Datas => datas;

        public AchievementMaster GetMaster(int id)
        {
            return Datas.Find(x => x.id == id);
        }

        public AchievementMaster GetMaster(AchievementMaster.AchieveName achieveName)
        {
           return Datas.Find(x => x.achieveName == achieveName);
        }
    }
}
