using System.Threading;
using Cysharp.Threading.Tasks;

/// <summary>
/// プレイ中に毎フレーム、登録順に await されて進む処理。
/// </summary>
public interface ITickableAsync
{
	UniTask TickAsync(CancellationToken token);
}
