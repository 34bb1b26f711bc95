using System.Collections.Generic;

namespace ZalroFen
{
    /// <summary>
    /// 行データのリストを持つマスタ。シートローダーが Datas を詰め替える。
    /// </summary>
    public interface IMasterContainer<T>
    {
        List<T> Datas { get; }
    }
}
