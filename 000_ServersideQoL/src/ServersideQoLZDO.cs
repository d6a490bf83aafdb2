/*
 * Wraps each ZDO in one long-lived ServersideQoLZDO, so per-object registry state and Destroyed
 * handlers survive between passes and are shared by all processors. The destroy hook that
 * Processor.Update installs drops the wrapper and raises Destroyed. Field overrides are written
 * under keys made of the component and field name. Routed RPCs are sent from here, and handlers
 * can intercept routed ones by name.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ServersideQoL;

public sealed class ServersideQoLZDO
{
	static readonly Dictionary<ZDO, ServersideQoLZDO> s_instances = [];

	ServersideQoLZDO(ZDO zdo) => (ZDO, Vars, RPC) = (zdo, new(zdo), new(zdo));

	public ZDO ZDO { get; }
	public ZDOVars Vars { get; }
	public ZDORpc RPC { get; }
	public event Action<ServersideQoLZDO>? Destroyed;
	internal Processors.ContainerState? ContainerState { get; set; }
	internal Processors.IncineratorRegistryProcessor.State? IncineratorState { get; set; }

	public static ServersideQoLZDO Get(ZDO zdo)
	{
		if (!s_instances.TryGetValue(zdo, out var instance))
			s_instances.Add(zdo, instance = new(zdo));
		return instance;
	}

	internal static void OnDestroyed(ZDO zdo)
	{
		if (s_instances.Remove(zdo, out var instance))
			instance.Destroyed?.Invoke(instance);
	}

	public ZDOFields<T> Fields<T>() => new(ZDO);
}

public sealed class ZDOVars(ZDO zdo)
{
	public bool GetInUse(bool defaultValue) => zdo.Get("InUse", defaultValue);
	public void SetText(string value) => zdo.Set("text", value);
}

// The game's per-object field override, which clients apply to the component.
public readonly struct ZDOFields<T>(ZDO zdo)
{
	public void Set(Expression<Func<Func<T, object?>>> field, object? value)
	{
		var body = ((LambdaExpression)field.Body).Body;
		// The member access may sit inside a conversion to object, as for a float field. For
		// example, Vagon's factor gives the key "Vagon.m_itemWeightMassFactor".
		var key = $"{typeof(T).Name}.{((MemberExpression)(body is UnaryExpression conversion ? conversion.Operand : body)).Member.Name}";
		// An equal value that is already stored is not written again, so callers that run every
		// frame leave the object untouched.
		if (zdo.Has(key) && Equals(zdo.Get<object?>(key, null), value))
			return;
		zdo.Set("HasFields", true);
		zdo.Set($"HasFields{typeof(T).Name}", true);
		zdo.Set(key, value);
	}
}

public sealed class ZDORpc(ZDO zdo)
{
	public CharacterRpc Character { get; } = new(zdo);

	public sealed class CharacterRpc(ZDO zdo)
	{
		public void AddStatusEffect(int nameHash, bool resetTime, int itemLevel, float skillLevel, float duration)
			=> ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), zdo, "RPC_AddStatusEffect", nameHash, resetTime, itemLevel, skillLevel, duration);
	}
}

public static class RPC
{
	public static void ShowMessage(Peer peer, MessageHud.MessageType type, string text) => ZRoutedRpc.instance.InvokeRoutedRPC(peer.ID, null, "ShowMessage", (int)type, text);

	public static class RpcName
	{
		public static class Incinerator
		{
			public const string RequestIncinerate = "RPC_RequestIncinerate", AnimateLever = "RPC_AnimateLever", AnimateLeverReturn = "RPC_AnimateLeverReturn";
		}
	}

	public static class Intercept
	{
		internal static readonly List<(string Name, Delegate Handler)> Handlers = [];

		static Intercept() => ZRoutedRpc.Routing += OnRouted;

		// Handlers take (ServersideQoLZDO) or (ServersideQoLZDO, RoutedRPCData, PlayerID).
		public static void UpdateInterception(string name, Delegate handler, bool enabled)
		{
			// Removing first keeps a handler registered at most once; passing enabled as false
			// only removes it.
			Handlers.Remove((name, handler));
			if (enabled)
				Handlers.Add((name, handler));
		}

		static void OnRouted(ZRoutedRpc.RoutedRPCData data)
		{
			// A copy, so handlers may change interceptions during dispatch.
			foreach (var (name, handler) in Handlers.ToArray())
			{
				if (name != data.m_methodName || data.m_targetZDO is not { } target)
					continue;
				// Rewinds the parameters so each handler reads from the start; the three-argument
				// form takes the first parameter as the player ID.
				data.m_parameters.SetPos(0);
				if (handler is Action<ServersideQoLZDO> simple)
					simple(ServersideQoLZDO.Get(target));
				else
					((Action<ServersideQoLZDO, ZRoutedRpc.RoutedRPCData, PlayerID>)handler)(ServersideQoLZDO.Get(target), data, new(data.m_parameters.Read<long>()));
			}
		}
	}
}
