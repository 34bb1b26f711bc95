using R3;

/// <summary>
/// インタラクト可否の状態条件（距離は含まない）。変化は IsSatisfiedRP で通知する。
/// </summary>
public interface IInteractableCondition
{
    bool IsSatisfied { get; }
    ReadOnlyReactiveProperty<bool> IsSatisfiedRP { get; }
}
