/*
 * Lets players sacrifice configured items in an incinerator for a lasting per-player effect. The
 * RPC interceptors record on a per-incinerator State who requested the burn and when the lever was
 * pulled and returned. Each Process pass reads the incinerator's container, collects the items
 * that match a configured sacrifice, and shows a sign naming the player and those items. Once the
 * lever has returned and the container no longer holds sacrifices, the recorded sacrifices are
 * granted to that player and the state and sign are removed. States are also dropped when their
 * incinerator is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ServersideQoL.Processors;
using ServersideQoL.Utilities;

namespace ServersideQoL.Player;

[Processor(Id), RunAfter<ContainerRegistryProcessor>, DependsOn<PlayerRegistryProcessor>]
public sealed class IncineratorProcessor : Processor<IncineratorProcessor.PrefabInfo>
{
	public const string Id = "30cb1ca8-ae2d-4982-af60-f47e0207d603";

	/// <summary>
	/// True when at least one sacrifice option is on; when false, the three RPC interceptions are
	/// turned off and Process unsubscribes on its first call.
	/// </summary>
	bool _enabled;
	/// <summary>
	/// Keyed by the item's drop prefab name, so only those four item kinds count as sacrifices.
	/// </summary>
	readonly Dictionary<string, SacrificeInfo> _sacrifices = [];
	/// <summary>
	/// One entry per incinerator; entries are removed only through RemoveState.
	/// </summary>
	readonly Dictionary<ServersideQoLZDO, State> _states = [];

	protected override void Initialize()
	{
		_enabled = Config.Instance.CanSacrificeMegingjord.Value || Config.Instance.CanSacrificeCryptKey.Value || Config.Instance.CanSacrificeWishbone.Value || Config.Instance.CanSacrificeTornSpirit.Value;

		RPC.Intercept.UpdateInterception(RPC.RpcName.Incinerator.RequestIncinerate, RPC_RequestIncinerate, _enabled);
		RPC.Intercept.UpdateInterception(RPC.RpcName.Incinerator.AnimateLever, RPC_AnimateLever, _enabled);
		RPC.Intercept.UpdateInterception(RPC.RpcName.Incinerator.AnimateLeverReturn, RPC_AnimateLeverReturn, _enabled);

		// Cleared first so that running Initialize again does not throw on Add with an existing
		// key.
		_sacrifices.Clear();
		if (Config.Instance.CanSacrificeMegingjord.Value)
			_sacrifices.Add("BeltStrength", new(x => PlayerProcessor.SetSacrifiedMegingjord(x, true), StatusEffects.Megingjord, Config.Instance.Localization.Value.SacrificedMegingjord));

		if (Config.Instance.CanSacrificeCryptKey.Value)
			_sacrifices.Add("CryptKey", new(x => PlayerProcessor.SetSacrifiedCryptKey(x, true), null, Config.Instance.Localization.Value.SacrificedCryptKey));

		if (Config.Instance.CanSacrificeWishbone.Value)
			_sacrifices.Add("Wishbone", new(x => PlayerProcessor.SetSacrifiedWishbone(x, true), StatusEffects.Wishbone, Config.Instance.Localization.Value.SacrificedWishbone));

		if (Config.Instance.CanSacrificeTornSpirit.Value)
			_sacrifices.Add("YagluthDrop", new(x => PlayerProcessor.SetSacrifiedTornSpirit(x, true), StatusEffects.Demister, Config.Instance.Localization.Value.SacrificedTornSpirit));
	}

	protected override ProcessResult Process(ServersideQoLZDO zdo, IReadOnlyList<Peer> peers, PrefabInfo prefabInfo)
	{
		if (!_enabled)
			return ProcessResult.UnsubscribeProcessor;

		// Before the lever returns, the list is rebuilt from the current inventory each pass,
		// unless the lever was pulled and the container is not in use; in that case it is kept
		// while the items burn away.
		if (_states.TryGetValue(zdo, out var state) && !state.LeverReturned)
		{
			if (!state.LeverPulled || zdo.Vars.GetInUse(false))
				state.Sacrifices.Clear();
		}

		// Read items in incinerator
		var containerState = Instance<ContainerRegistryProcessor>().GetState(zdo, prefabInfo.Container);
		var inventory = containerState.GetInventory();
		var hasSacrifices = false;
		foreach (var item in inventory.Items)
		{
			var name = item.m_dropPrefab?.name;
			if (name is null || !_sacrifices.TryGetValue(name, out var sacrificeInfo))
				continue;

			// The first matching item creates the state and hooks cleanup on destruction of the
			// incinerator.
			if (state is null)
			{
				_states.Add(zdo, state = new() { Revision = zdo.ZDO.DataRevision });
				zdo.Destroyed += RemoveState;
			}
			else if (state.Revision != zdo.ZDO.DataRevision)
			{
				state.Revision = zdo.ZDO.DataRevision;
				state.Sacrifices.Clear();
			}

			// if RequestingPlayer is set, then it's known who inserted the items
			state.RequestingPlayer ??= Instance<PlayerRegistryProcessor>().GetStateForPeerID(zdo.ZDO.GetOwner());
			if (state.RequestingPlayer is null)
				continue;

			// Cached on the shared SacrificeInfo, so each item name is localized only once.
			sacrificeInfo.ItemName ??= global::Localization.instance.Localize(item.m_shared.m_name);

			// A HashSet, so several stacks of the same item give one entry.
			state.Sacrifices.Add(sacrificeInfo);
			hasSacrifices = true;
		}

		if (hasSacrifices)
		{
			// Placed once at the incinerator's position and rotation; the text is, for example,
			// "Name:<br>ItemA<br>ItemB".
			state!.Sign ??= PlacePiece(zdo.ZDO.GetPosition(), Prefabs.Sign, zdo.ZDO.GetRotation());
			var msg = string.Join("<br>", state.Sacrifices.Select(x => x.ItemName).Prepend(state.RequestingPlayer!.PlayerName + ":"));
			state.Sign.Vars.SetText($"<mark=#000000><color=white>{msg}<size=45><br><br>");
		}
		else if (state?.LeverReturned == true && state.RequestingPlayer != null)
		{
			foreach (var sacrifiedItem in state.Sacrifices)
			{
				sacrifiedItem.SetSacrificed(state.RequestingPlayer.PlayerID);
				if (sacrifiedItem.StatusEffect is int statusEffect)
					state.RequestingPlayer.ZDO.RPC.Character.AddStatusEffect(statusEffect, false, 0, 0f, -1);
				RPC.ShowMessage(state.RequestingPlayer.Owner, global::MessageHud.MessageType.Center, sacrifiedItem.Message);
			}

			RemoveState(zdo);
		}
		else if (state?.Sacrifices.Count == 0)
			RemoveState(zdo);

		return ProcessResult.KeepSubscription;
	}

	void RemoveState(ServersideQoLZDO zdo)
	{
		zdo.Destroyed -= RemoveState;
		if (_states.Remove(zdo, out var state) && state.Sign is not null)
			DestroyObject(state.Sign);
	}

	void RPC_RequestIncinerate(ServersideQoLZDO zdo, ZRoutedRpc.RoutedRPCData data, PlayerID playerID)
	{
		// Tries the sender's peer first, then the player ID carried by the RPC.
		var playerState = Instance<PlayerRegistryProcessor>().GetStateForPeerID(data.m_senderPeerID)
			?? Instance<PlayerRegistryProcessor>().GetStateForPlayerID(playerID);
		if (playerState is null)
		{
			Logger.LogWarning($"Player state for peerID={data.m_senderPeerID} or playerID={playerID.Value} not found");
			RemoveState(zdo);
			return;
		}

		if (_states.TryGetValue(zdo, out var state))
			state.RequestingPlayer = playerState;
		else
			_states.Add(zdo, new() { RequestingPlayer = playerState, Revision = 0 });
	}

	void RPC_AnimateLever(ServersideQoLZDO zdo)
	{
		if (_states.TryGetValue(zdo, out var state))
			state.LeverPulled = true;
	}

	void RPC_AnimateLeverReturn(ServersideQoLZDO zdo)
	{
		if (_states.TryGetValue(zdo, out var state))
			state.LeverReturned = true;
	}

	/// <summary>
	/// Holds the incinerator components looked up for this processor.
	/// </summary>
	public sealed record PrefabInfo(global::Incinerator Incinerator, global::Container Container, global::Piece Piece, global::PieceTable PieceTable) : ProcessorPrefabInfo;

	/// <summary>
	/// Value equality lets the Sacrifices set hold each kind once.
	/// </summary>
	sealed record class SacrificeInfo(Action<PlayerID> SetSacrificed, int? StatusEffect, string Message)
	{
		public string? ItemName { get; set; }
	}

	sealed class State
	{
		public PlayerState? RequestingPlayer { get; set; }
		public required uint Revision { get; set; }
		public bool LeverPulled { get; set; }
		public bool LeverReturned { get; set; }
		public ServersideQoLZDO? Sign { get; set; }
		public HashSet<SacrificeInfo> Sacrifices { get; } = [];
	}
}
