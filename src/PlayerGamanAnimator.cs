/*
 * Mirrors the gaman state's flag onto an Animator bool. It applies the current value in Init and
 * then every change.
 */
using R3;
using UnityEngine;

public sealed class PlayerGamanAnimator : MonoBehaviour, IInitializable
{
    [Header("Animatorパラメータ")]
    [SerializeField] private string gamanParamName = "Gaman";

    [Header("必須")]
    [SerializeField] private PlayerGamanState gamanState;
    [SerializeField] private Animator playerAnimator;

    private int gamanParamHash;
    private CompositeDisposable disposable;

    public void Init()
    {
        gamanParamHash = Animator.StringToHash(gamanParamName);

        disposable?.Dispose();
        disposable = new CompositeDisposable();

        // With no gaman state, the bool is set false and no subscription is made. A missing
        // Animator makes Apply do nothing.
        Apply(gamanState != null && gamanState.IsGaman);

        if (gamanState == null) return;

        gamanState.IsGamanRP
            .DistinctUntilChanged()
            .Subscribe(Apply)
            .AddTo(disposable);
    }

    private void OnDestroy()
    {
        disposable?.Dispose();
    }

    private void Apply(bool value)
    {
        if (playerAnimator == null) return;
        playerAnimator.SetBool(gamanParamHash, value);
    }
}
