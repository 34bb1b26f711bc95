/// <summary>
/// 新しいゲーム(プレイ)の開始ごとに、オープニングの前に呼ばれるリセット。
/// </summary>
public interface IResettable
{
	void ResetForNewGame();
}
