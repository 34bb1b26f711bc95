/*
 * Collects, from the configured root objects and all their descendants, every MonoBehaviour that
 * implements IInitializable, ITickableAsync or IResettable, and calls them in collection order.
 * Rebuild fills the lists and must run before InitAll, ResetAllForNewGame or TickAllAsync. A
 * component is registered once even if reached from several roots, but it may sit in more than one
 * list.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

//=================================//
// ゲーム内初期化(Init)システムのレジストリ
//=================================//
public sealed class GameSystemRegistry : MonoBehaviour
{
	[SerializeField] private List<MonoBehaviour> systems = new List<MonoBehaviour>();
	[SerializeField] private bool includeInactive = true;
	[SerializeField] private bool includeRootItself = true;

	private readonly List<IInitializable> initializables = new List<IInitializable>();
	private readonly List<ITickableAsync> tickables = new List<ITickableAsync>();
	private readonly List<IResettable> resettables = new List<IResettable>();
	/// <summary>
	/// Guards against registering a component twice when roots overlap.
	/// </summary>
	private readonly HashSet<UnityEngine.Object> collected = new HashSet<UnityEngine.Object>();

	public int InitializableCount => initializables.Count;
	public int TickableCount => tickables.Count;
	public int ResettableCount => resettables.Count;

	public void Rebuild(MonoBehaviour owner)
	{
		initializables.Clear();
		tickables.Clear();
		resettables.Clear();
		collected.Clear();

		// With no list set, every call that follows does nothing.
		if (systems == null) return;

		for (int i = 0; i < systems.Count; i++)
		{
			MonoBehaviour root = systems[i];
			if (root == null) continue;

			CollectFromRoot(root, includeInactive, includeRootItself, owner);
		}
	}

	public void InitAll()
	{
		for (int i = 0; i < initializables.Count; i++)
		{
			initializables[i].Init();
		}
	}

	public void ResetAllForNewGame()
	{
		for (int i = 0; i < resettables.Count; i++)
		{
			resettables[i].ResetForNewGame();
		}
	}

	public async UniTask TickAllAsync(CancellationToken token)
	{
		for (int i = 0; i < tickables.Count; i++)
		{
			// Ticks run one after another; each completes before the next begins.
			await tickables[i].TickAsync(token);
		}
	}

	private void CollectFromRoot(MonoBehaviour root, bool includeInactive, bool includeRootItself, MonoBehaviour owner)
	{
		if (includeRootItself)
		{
			CollectFromTransform(root.transform, includeInactive, owner);
		}

		// Children are walked even when includeRootItself is false; only the root's own components
		// are skipped.
		for (int i = 0; i < root.transform.childCount; i++)
		{
			CollectFromTransform(root.transform.GetChild(i), includeInactive, owner);
		}
	}

	private void CollectFromTransform(Transform t, bool includeInactive, MonoBehaviour owner)
	{
		if (t == null) return;
		// An inactive object stops the walk for its whole subtree.
		if (!includeInactive && !t.gameObject.activeInHierarchy) return;

		MonoBehaviour[] behaviours = t.GetComponents<MonoBehaviour>();
		for (int i = 0; i < behaviours.Length; i++)
		{
			TryRegister(behaviours[i], includeInactive, owner);
		}

		for (int i = 0; i < t.childCount; i++)
		{
			CollectFromTransform(t.GetChild(i), includeInactive, owner);
		}
	}

	private void TryRegister(MonoBehaviour mb, bool includeInactive, MonoBehaviour owner)
	{
		if (mb == null) return;
		// The owner passed to Rebuild, the driver, is never registered.
		if (mb == owner) return;

		if (!includeInactive)
		{
			// Disabled components are skipped only when inactive objects are excluded.
			if (!mb.gameObject.activeInHierarchy) return;
			if (!mb.enabled) return;
		}

		if (!collected.Add(mb)) return;

		if (mb is IInitializable init) initializables.Add(init);
		if (mb is ITickableAsync tick) tickables.Add(tick);
		if (mb is IResettable res) resettables.Add(res);
	}
}
