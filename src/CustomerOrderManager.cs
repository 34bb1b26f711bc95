/*
 * Tracks every CustomerOrder found in the scene, listens to their events and keeps one reactive
 * flag telling whether any of them has an open order. Init detaches from the old list, rescans,
 * resubscribes and recomputes the flag, in that order. A timeout plays a sound, refreshes the flag
 * and then publishes the timed-out order on OrderCanceled.
 */
using System.Collections.Generic;
using R3;
using UnityEngine;
using ZalroFen;
public sealed class CustomerOrderManager : MonoBehaviour, IInitializable
{

    [Header("集計")]
    [SerializeField] private bool includeInactive = true;

    [Header("注文")]
    [SerializeField] private List<CustomerOrder> orders = new List<CustomerOrder>();
    /// <summary>
    /// Emits each order that timed out; it is completed when this component is destroyed.
    /// </summary>
    private readonly Subject<CustomerOrder> orderCanceled = new Subject<CustomerOrder>();
    private readonly ReactiveProperty<bool> hasAnyActiveOrder = new ReactiveProperty<bool>(false);
    public Observable<CustomerOrder> OrderCanceled => orderCanceled;
    public bool HasAnyActiveOrder => hasAnyActiveOrder.Value;
    /// <summary>
    /// The order flag itself, read-only to its readers.
    /// </summary>
    public ReadOnlyReactiveProperty<bool> HasAnyActiveOrderRP => hasAnyActiveOrder;

    public void Init()
    {
        // Detaching from the previous list first keeps a repeated Init from leaving duplicate
        // handlers on orders that the rescan finds again.
        UnsubscribeAll();
        CollectOrdersFromScene();
        SubscribeAll();
        // The flag is recomputed here because orders may already be open before the subscriptions
        // existed.
        RefreshActiveOrderState();
    }

    void OnDestroy()
    {
        UnsubscribeAll();
        // Subscribers receive completion before the subject is disposed.
        orderCanceled.OnCompleted();
        orderCanceled.Dispose();
        hasAnyActiveOrder.Dispose();
    }

    public void CollectOrdersFromScene()
    {
        orders.Clear();
        CustomerOrder[] found = FindObjectsByType<CustomerOrder>(
            includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude,
            FindObjectsSortMode.None
        );
        for (int i = 0; i < found.Length; i++)
        {
            CustomerOrder order = found[i];
            // Destroyed entries and duplicates are skipped, so each order is subscribed once.
            if (order == null || orders.Contains(order)) continue;
            orders.Add(order);
        }
    }

    private void SubscribeAll()
    {
        for (int i = 0; i < orders.Count; i++)
        {
            CustomerOrder order = orders[i];
            if (order == null) continue;
            order.OnOrdered += HandleOrderStarted;
            order.OnCompleted += HandleOrderEnded;
            order.OnTimedOut += HandleOrderTimedOut;
        }
    }

    private void UnsubscribeAll()
    {
        for (int i = 0; i < orders.Count; i++)
        {
            CustomerOrder order = orders[i];
            if (order == null) continue;
            order.OnOrdered -= HandleOrderStarted;
            order.OnCompleted -= HandleOrderEnded;
            order.OnTimedOut -= HandleOrderTimedOut;
        }
    }

    private void HandleOrderStarted(CustomerOrder _)
    {
        ZalroFen.SoundManager.PlaySE(ZalroFen.SoundManager.SE.Order);
        RefreshActiveOrderState();
    }

    private void HandleOrderEnded(CustomerOrder _)
    {
        RefreshActiveOrderState();
    }

    private void HandleOrderTimedOut(CustomerOrder order)
    {
        ZalroFen.SoundManager.PlaySE(ZalroFen.SoundManager.SE.Cancel);
        RefreshActiveOrderState();
        // The flag is refreshed before the cancel is published, so OrderCanceled subscribers
        // reading HasAnyActiveOrder see the post-timeout state.
        orderCanceled.OnNext(order);
    }
    private void RefreshActiveOrderState()
    {
        // Stops at the first live order with HasOrder set; an empty list gives false.
        bool active = false;
        for (int i = 0; i < orders.Count; i++)
        {
            CustomerOrder order = orders[i];
            if (order == null || !order.HasOrder) continue;
            active = true;
            break;
        }

        hasAnyActiveOrder.Value = active;
    }
}
