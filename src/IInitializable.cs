/// <summary>
/// GameDriver の Awake で GameSystemRegistry から一度だけ呼ばれる初期化。
/// </summary>
public interface IInitializable
{
	void Init();
}
