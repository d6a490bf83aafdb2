/*
 * Runs a per-frame pipeline that offers every ZDO on the server to each registered processor.
 * Plug-ins register through Register, and the plug-in that starts a pipeline for its GameObject
 * becomes the driver; only the driver's Update runs a pass. The first pass after a reset sorts the
 * processors by their order attributes, hooks object destruction and calls each Initialize.
 * Processor<TPrefabInfo> limits a processor to prefabs that carry the components its info record
 * asks for, and caches that lookup per prefab hash. The ProcessResult a processor returns decides
 * whether it keeps seeing an object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace ServersideQoL.Processors;

/// <summary>
/// Only UnsubscribeProcessor and Success stop Update from offering that object again; other results
/// and null keep it subscribed until the next reinitialization.
/// </summary>
public enum ProcessResult { KeepSubscription, Continue, UnsubscribeProcessor, Success }

public abstract record ProcessorPrefabInfo
{
	public GameObject PrefabInfo { get; internal set; } = null!;
	public virtual bool IsValid => true;
}

public abstract class Processor
{
	const string PlacedByKey = "SQoL:PlacedBy";
	static readonly List<Processor> s_processors = [];
	static Component? s_driver;
	internal static bool Initialized;

	/// <summary>
	/// Cleared on each reinitialization, so every object is offered again.
	/// </summary>
	readonly HashSet<ServersideQoLZDO> _unsubscribed = [];
	ConfigEntry<bool>? _enabled;

	protected Logger Logger { get; private set; } = null!;
	internal string Id => GetType().GetCustomAttribute<ProcessorAttribute>()?.Id ?? GetType().FullName!;
	protected IEnumerable<ServersideQoLZDO> PlacedObjects => ZDOMan.instance.GetObjects().Where(x => x.Get(PlacedByKey, "") == Id).Select(ServersideQoLZDO.Get);

	protected static T Instance<T>() where T : Processor => s_processors.OfType<T>().First();
	protected virtual void Initialize() { }
	private protected abstract ProcessResult? Process(ServersideQoLZDO zdo, IReadOnlyList<Peer> peers);
	protected void DestroyObject(ServersideQoLZDO zdo) => ZDOMan.instance.DestroyZDO(zdo.ZDO);

	protected ServersideQoLZDO PlacePiece(Vector3 position, int prefab, Quaternion rotation, long creator = 0)
	{
		var zdo = ZDOMan.instance.CreateNewZDO(position, prefab);
		zdo.SetRotation(rotation);
		zdo.Set("creator", creator);
		zdo.Set(PlacedByKey, Id);
		return ServersideQoLZDO.Get(zdo);
	}

	// One pipeline for the plug-ins on a host, with the framework's registries.
	internal static void Register(Component plugin, Processor processor, ConfigEntry<bool>? enabled, Logger logger)
	{
		// The first plug-in, or one on a different GameObject, starts a fresh pipeline: it becomes
		// the driver, interceptions and processors are dropped, and the three registries are added
		// first.
		if (s_driver?.gameObject != plugin.gameObject)
		{
			s_driver = plugin;
			RPC.Intercept.Handlers.Clear();
			s_processors.Clear();
			s_processors.AddRange([new PlayerRegistryProcessor(), new ContainerRegistryProcessor(), new IncineratorRegistryProcessor()]);
		}
		(processor._enabled, processor.Logger, Initialized) = (enabled, logger, false);
		s_processors.Add(processor);
	}

	internal static void Update(Component plugin)
	{
		if (plugin != s_driver)
			return;
		if (!Initialized)
		{
			Initialized = true;
			Sort();
			ZDOMan.instance.m_onZDODestroyed -= ServersideQoLZDO.OnDestroyed;
			ZDOMan.instance.m_onZDODestroyed += ServersideQoLZDO.OnDestroyed;
			foreach (var processor in s_processors)
			{
				processor._unsubscribed.Clear();
				processor.Initialize();
			}
		}
		var peers = ZNet.instance.GetPeers().Select(x => new Peer(x.m_uid)).ToList();
		// Iterating a copy lets processors place or destroy objects during the pass.
		foreach (var zdo in ZDOMan.instance.GetObjects().Select(ServersideQoLZDO.Get).ToList())
		{
			// The registries get no enable switch, so they always run.
			foreach (var processor in s_processors.Where(x => x._enabled?.Value is not false && !x._unsubscribed.Contains(zdo)))
			{
				if (processor.Process(zdo, peers) is ProcessResult.UnsubscribeProcessor or ProcessResult.Success)
					processor._unsubscribed.Add(zdo);
			}
		}
	}

	static void Sort()
	{
		static bool RunsBefore(Processor a, Processor b) => a.GetType().GetCustomAttributes<OrderAttribute>().Any(x => x.Before && x.Matches(b))
			|| b.GetType().GetCustomAttributes<OrderAttribute>().Any(x => !x.Before && x.Matches(a));

		var left = s_processors.ToList();
		s_processors.Clear();
		while (left.Count > 0)
		{
			// Takes the first remaining processor that no other remaining one must precede, so
			// registration order is kept wherever no attribute applies. For example,
			// PlayerProcessor depends on PlayerRegistryProcessor, so the registry is taken first.
			// A cycle leaves no candidate, and First throws.
			s_processors.Add(left.First(x => !left.Any(y => y != x && RunsBefore(y, x))));
			left.Remove(s_processors[^1]);
		}
	}
}

public abstract class Processor<TPrefabInfo> : Processor where TPrefabInfo : ProcessorPrefabInfo
{
	readonly Dictionary<int, TPrefabInfo?> _prefabInfos = [];

	protected abstract ProcessResult Process(ServersideQoLZDO zdo, IReadOnlyList<Peer> peers, TPrefabInfo prefabInfo);

	private protected sealed override ProcessResult? Process(ServersideQoLZDO zdo, IReadOnlyList<Peer> peers)
		=> GetProcessorPrefabInfo(zdo) is { } prefabInfo ? Process(zdo, peers, prefabInfo) : null;

	// A positional record gets the prefab's components; without one it is not valid.
	protected TPrefabInfo? GetProcessorPrefabInfo(ServersideQoLZDO zdo)
	{
		var hash = zdo.ZDO.GetPrefab();
		if (_prefabInfos.TryGetValue(hash, out var prefabInfo))
			return prefabInfo;
		// For the positional records used here, the primary constructor is the only public one.
		var constructor = typeof(TPrefabInfo).GetConstructors()[0];
		// Each constructor parameter is filled with the prefab's component of that type. For
		// example, (Container, Incinerator) matches only prefabs that have both, and one missing
		// component leaves prefabInfo null.
		if (ZNetScene.instance.GetPrefab(hash) is { } prefab && constructor.GetParameters().Select(x => prefab.GetComponent(x.ParameterType)).ToArray() is var components && !components.Contains(null))
			(prefabInfo = (TPrefabInfo)constructor.Invoke(components)).PrefabInfo = prefab;
		// An info whose IsValid is false is cached as null too.
		return _prefabInfos[hash] = prefabInfo?.IsValid == true ? prefabInfo : null;
	}
}

public sealed class ProcessorAttribute(string id) : Attribute
{
	public string Id => id;
}

// Before or after the processors of a type, or the one with an id if it is loaded.
public abstract class OrderAttribute(bool before, Type? type, string? id = null) : Attribute
{
	internal bool Before => before;
	/// <summary>
	/// A type also matches subclasses of it; without a type, the match is by Id.
	/// </summary>
	internal bool Matches(Processor processor) => type?.IsInstanceOfType(processor) ?? processor.Id == id;
}

public sealed class RunBeforeAttribute(string id) : OrderAttribute(true, null, id);
public sealed class RunBeforeAttribute<T>() : OrderAttribute(true, typeof(T)) where T : Processor;
public sealed class RunAfterAttribute<T>() : OrderAttribute(false, typeof(T)) where T : Processor;
public sealed class DependsOnAttribute<T>() : OrderAttribute(false, typeof(T)) where T : Processor;
