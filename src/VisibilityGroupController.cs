/*
 * Turns GameObjects on or off according to the flow the GameDriver requests. Init subscribes to
 * the driver's FlowRequested event once and applies initialFlow. Later requests call Apply, which
 * changes only the targets listed for that flow.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class VisibilityGroupController : MonoBehaviour, IInitializable
{
    [Serializable]
    private struct Entry
    {
        public GameDriver.GameFlowRequest flow;
        public GameObject target;

        [Tooltip("このflowのとき target をアクティブにするか")]
        public bool visible;
    }

    [Header("必須")]
    [SerializeField] private GameDriver driver;

    [Header("表示ルール")]
    [SerializeField] private List<Entry> entries = new List<Entry>();

    [Header("初期設定")]
    [SerializeField] private GameDriver.GameFlowRequest initialFlow = GameDriver.GameFlowRequest.Title;

    private bool initialized;
    private GameDriver.GameFlowRequest current;

    /// <summary>
    /// The initialized guard keeps a repeated Init from subscribing twice.
    /// </summary>
    public void Init()
    {
        if (initialized)
        {
            return;
        }

        initialized = true;

        if (driver != null)
        {
            driver.FlowRequested += OnFlowRequested;
        }

        Apply(initialFlow);
    }

    /// <summary>
    /// Unsubscribing here stops the driver from calling back into a destroyed component.
    /// </summary>
    private void OnDestroy()
    {
        if (driver != null)
        {
            driver.FlowRequested -= OnFlowRequested;
        }
    }

    private void OnFlowRequested(GameDriver.GameFlowRequest flow)
    {
        Apply(flow);
    }

    /// <summary>
    /// Targets without an entry for this flow keep their last state. If several entries name the
    /// same target for one flow, the later entry in the list wins.
    /// </summary>
    public void Apply(GameDriver.GameFlowRequest flow)
    {
        if (current == flow)
        {
            return;
        }

        current = flow;

        for (int i = 0; i < entries.Count; i++)
        {
            Entry e = entries[i];
            if (e.target == null)
            {
                continue;
            }

            if (e.flow != flow)
            {
                continue;
            }

            e.target.SetActive(e.visible);
        }
    }
}
