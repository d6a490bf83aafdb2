/*
 * Keeps shared per-object state that other processors query: players by peer or player ID, a
 * cached inventory per container, and the reservations and results per incinerator. Processors
 * ordered before the incinerator registry call GetAvailableItems, then ReserveItem and
 * AddConversionResult for that same object, because the last two act on whichever incinerator was
 * named last. The registry's own pass moves the results to Pending and shows them on a sign. The
 * lever RPCs freeze Pending and, once the burn ends, write it into the container.
 */
using System.Collections.Generic;
using System.Linq;
using ServersideQoL.Utilities;

namespace ServersideQoL.Processors;

public sealed record PlayerState(ServersideQoLZDO ZDO)
{
	public PlayerID PlayerID => new(ZDO.ZDO.Get("playerID", 0L));
	public string PlayerName => ZDO.ZDO.Get("playerName", "");
	public Peer Owner => new(ZDO.ZDO.GetOwner());
}

public sealed class PlayerRegistryProcessor : Processor<PlayerRegistryProcessor.PrefabInfo>
{
	readonly Dictionary<ServersideQoLZDO, PlayerState> _states = [];

	public PlayerState? GetStateForPeerID(long peerID) => _states.Values.FirstOrDefault(x => x.Owner.ID == peerID);
	public PlayerState? GetStateForPlayerID(PlayerID playerID) => _states.Values.FirstOrDefault(x => x.PlayerID == playerID);

	protected override ProcessResult Process(ServersideQoLZDO zdo, IReadOnlyList<Peer> peers, PrefabInfo prefabInfo)
	{
		// TryAdd hooks removal only once, even when a reinitialization offers the player again.
		if (_states.TryAdd(zdo, new(zdo)))
			zdo.Destroyed += x => _states.Remove(x);
		return ProcessResult.Success;
	}

	public sealed record PrefabInfo(global::Player Player) : ProcessorPrefabInfo;
}

public sealed class ContainerState(ServersideQoLZDO zdo)
{
	Inventory _inventory = new();
	uint? _revision;

	public Inventory GetInventory()
	{
		// Reloads only when the object's data revision has moved since the last call; otherwise
		// the same Inventory instance is returned.
		if (_revision != zdo.ZDO.DataRevision && zdo.ZDO.Get<ZPackage?>("items", null) is { } package)
			(_inventory = new()).Load(package);
		_revision = zdo.ZDO.DataRevision;
		return _inventory;
	}
}

public sealed class ContainerRegistryProcessor : Processor<ContainerRegistryProcessor.PrefabInfo>
{
	public ContainerState GetState(ServersideQoLZDO zdo, Container container) => zdo.ContainerState ??= new(zdo);

	protected override ProcessResult Process(ServersideQoLZDO zdo, IReadOnlyList<Peer> peers, PrefabInfo prefabInfo) => ProcessResult.Success;

	public sealed record PrefabInfo(Container Container) : ProcessorPrefabInfo;
}

// Processors running before it reserve items and add results, put in after the burn.
public sealed class IncineratorRegistryProcessor : Processor<IncineratorRegistryProcessor.PrefabInfo>
{
	State _current = null!;

	protected override void Initialize()
	{
		RPC.Intercept.UpdateInterception(RPC.RpcName.Incinerator.AnimateLever, RPC_AnimateLever, true);
		RPC.Intercept.UpdateInterception(RPC.RpcName.Incinerator.AnimateLeverReturn, RPC_AnimateLeverReturn, true);
	}

	public IEnumerable<ItemDrop.ItemData> GetAvailableItems(ServersideQoLZDO zdo)
	{
		if (zdo.IncineratorState is null)
			zdo.Destroyed += RemoveState;
		var state = _current = zdo.IncineratorState ??= new();
		return GetInventory(zdo).Items.Where(x => !state.Reserved.Contains(x));
	}

	public void ReserveItem(ItemDrop.ItemData item) => _current.Reserved.Add(item);
	public void AddConversionResult(ItemDrop.ItemData item, bool visualize) => _current.Results.Add((item, visualize));

	protected override ProcessResult Process(ServersideQoLZDO zdo, IReadOnlyList<Peer> peers, PrefabInfo prefabInfo)
	{
		if (zdo.IncineratorState is not { } state)
			return ProcessResult.KeepSubscription;
		if (!state.Frozen)
			state.Pending = state.Results;
		// A new list rather than Clear, so Pending keeps the old one; earlier processors rebuild
		// Results and the reservations on every pass.
		state.Results = [];
		state.Reserved.Clear();
		// For example, a visualized quality-2 SwordIron stack of 1 gives the line "SwordIron (2)
		// x1".
		var shown = string.Join("<br>", state.Pending.Where(x => x.Visualize).Select(x => $"{Localization.instance.Localize(x.Item.m_shared.m_name)} ({x.Item.m_quality}) x{x.Item.m_stack}"));
		// One sign per incinerator, placed at its position and rotation and rewritten on each
		// pass; it is removed when there is nothing to show.
		if (shown != "")
			(state.Sign ??= PlacePiece(zdo.ZDO.GetPosition(), Prefabs.Sign, zdo.ZDO.GetRotation())).Vars.SetText(shown);
		else if (state.Sign is not null)
		{
			DestroyObject(state.Sign);
			state.Sign = null;
		}
		return ProcessResult.KeepSubscription;
	}

	Inventory GetInventory(ServersideQoLZDO zdo) => Instance<ContainerRegistryProcessor>().GetState(zdo, GetProcessorPrefabInfo(zdo)!.Container).GetInventory();

	void RemoveState(ServersideQoLZDO zdo)
	{
		zdo.Destroyed -= RemoveState;
		if (zdo.IncineratorState?.Sign is { } sign)
			DestroyObject(sign);
		zdo.IncineratorState = null;
	}

	void RPC_AnimateLever(ServersideQoLZDO zdo)
	{
		if (zdo.IncineratorState is { } state)
			state.Frozen = true;
	}

	// The owner has burnt the contents.
	void RPC_AnimateLeverReturn(ServersideQoLZDO zdo)
	{
		if (zdo.IncineratorState is not { } state)
			return;
		// Removing the state also removes the sign, and the next GetAvailableItems starts a fresh
		// state.
		RemoveState(zdo);
		if (state.Pending.Count == 0)
			return;
		// The inventory now holds what the burn left; the pending items are appended and saved
		// back, which also moves the data revision.
		var inventory = GetInventory(zdo);
		inventory.Items.AddRange(state.Pending.Select(x => x.Item));
		var package = new ZPackage();
		inventory.Save(package);
		zdo.ZDO.Set("items", package);
	}

	public sealed record PrefabInfo(Container Container, Incinerator Incinerator) : ProcessorPrefabInfo;

	internal sealed class State
	{
		public readonly HashSet<ItemDrop.ItemData> Reserved = [];
		public List<(ItemDrop.ItemData Item, bool Visualize)> Results = [], Pending = [];
		public bool Frozen;
		public ServersideQoLZDO? Sign;
	}
}
