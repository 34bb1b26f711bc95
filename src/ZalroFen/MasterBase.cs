using UnityEngine;

namespace ZalroFen
{
    /// <summary>
    /// マスタデータアセットの基底。
    /// </summary>
    public abstract class MasterBase : ScriptableObject
    {
    }
}
