/*
 * Lets the player take water from a WaterServer in reach. Trigger callbacks record the server and
 * its optional interactable condition. Input sets a flag that TickAsync consumes, and the pickup
 * only succeeds when a server is present, the player holds no water and any condition allows it. A
 * successful pickup plays a sound.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;
using ZalroFen;

public sealed class PlayerWaterPickupInteractor : MonoBehaviour, IInitializable, ITickableAsync
{
    [Header("必須")]
    [SerializeField] private PlayerCarryWater carryWater;

    private WaterServer currentServer;
    private InteractableCompositeCondition currentInteractable;

    private bool interactRequested;

    public void Init()
    {
        currentServer = null;
        currentInteractable = null;
        interactRequested = false;
    }

    public void OnInteract(InputAction.CallbackContext ctx)
    {
        if (!ctx.performed)
            return;

        RequestInteract();
    }

    public void RequestInteract()
    {
        interactRequested = true;
    }

    public UniTask TickAsync(CancellationToken token)
    {
        if (token.IsCancellationRequested)
            return UniTask.CompletedTask;

        if (interactRequested)
        {
            interactRequested = false;
            // The request is consumed even when the pickup is refused.
            TryPickupWater();
        }

        return UniTask.CompletedTask;
    }

    private void TryPickupWater()
    {
        if (currentServer == null)
            return;

        // A player already carrying water gets nothing, so there is no double pickup.
        if (carryWater.HasWater)
            return;

        // A server with no InteractableCompositeCondition is always usable.
        if (currentInteractable != null && !currentInteractable.CanInteract)
            return;

        carryWater.GiveWater();

        // 水を受け取ったらSE再生
        SoundManager.PlaySE(SoundManager.SE.Button_Submit);
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (!other.TryGetComponent<WaterServer>(out var server))
            return;

        currentServer = server;

        // The search order is the collider, then its parents, then its children. The result may be
        // null.
        currentInteractable = other.GetComponent<InteractableCompositeCondition>();
        if (currentInteractable == null)
            currentInteractable = other.GetComponentInParent<InteractableCompositeCondition>();
        if (currentInteractable == null)
            currentInteractable = other.GetComponentInChildren<InteractableCompositeCondition>();
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        if (currentServer == null)
            return;

        if (!other.TryGetComponent<WaterServer>(out var server))
            return;

        // Leaving a different server does not clear the one currently in reach.
        if (server != currentServer)
            return;

        currentServer = null;
        currentInteractable = null;
    }
}
