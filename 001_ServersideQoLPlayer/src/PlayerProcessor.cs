/*
 * Grants server-side replacements for sacrificed items. A static set records which player has
 * sacrificed which boon, and processors find an object's owning player through the player
 * registry. Player objects get the matching status effects, crypt doors lose their key
 * requirement, and carts get half their weight factor.
 */
using System.Collections.Generic;
using ServersideQoL.Processors;
using ServersideQoL.Utilities;

namespace ServersideQoL.Player;

/// <summary>
/// Makes sure the registry has recorded a player before this processor sees the same object in a
/// pass.
/// </summary>
[DependsOn<PlayerRegistryProcessor>]
public sealed class PlayerProcessor : Processor<PlayerProcessor.PrefabInfo>
{
	static readonly HashSet<(PlayerID, string)> s_sacrificed = [];
	static readonly (string Boon, int StatusEffect)[] s_boons = [("Megingjord", StatusEffects.Megingjord), ("Wishbone", StatusEffects.Wishbone), ("TornSpirit", StatusEffects.Demister)];

	public static void SetSacrifiedMegingjord(PlayerID playerID, bool value) => Set(playerID, "Megingjord", value);
	public static void SetSacrifiedCryptKey(PlayerID playerID, bool value) => Set(playerID, "CryptKey", value);
	public static void SetSacrifiedWishbone(PlayerID playerID, bool value) => Set(playerID, "Wishbone", value);
	public static void SetSacrifiedTornSpirit(PlayerID playerID, bool value) => Set(playerID, "TornSpirit", value);
	/// <summary>
	/// The owner is the object's owner peer. For example, a cart owned by peer 1, whose player 1001
	/// has "Megingjord" set, gives true.
	/// </summary>
	internal static bool OwnerHasSacrified(ServersideQoLZDO zdo, string boon)
		=> Instance<PlayerRegistryProcessor>().GetStateForPeerID(zdo.ZDO.GetOwner()) is { } owner && s_sacrificed.Contains((owner.PlayerID, boon));

	static void Set(PlayerID playerID, string boon, bool value) => _ = value ? s_sacrificed.Add((playerID, boon)) : s_sacrificed.Remove((playerID, boon));

	protected override ProcessResult Process(ServersideQoLZDO zdo, IReadOnlyList<Peer> peers, PrefabInfo prefabInfo)
	{
		foreach (var (boon, statusEffect) in s_boons)
		{
			if (OwnerHasSacrified(zdo, boon))
				zdo.RPC.Character.AddStatusEffect(statusEffect, false, 0, 0f, -1);
		}
		// Success means each player object gets its effects once, and again only after a
		// reinitialization.
		return ProcessResult.Success;
	}

	public sealed record PrefabInfo(global::Player Player) : ProcessorPrefabInfo;
}

public sealed class CryptDoorProcessor : Processor<CryptDoorProcessor.PrefabInfo>
{
	protected override ProcessResult Process(ServersideQoLZDO zdo, IReadOnlyList<Peer> peers, PrefabInfo prefabInfo)
	{
		if (!PlayerProcessor.OwnerHasSacrified(zdo, "CryptKey"))
			return ProcessResult.KeepSubscription;
		zdo.Fields<Door>().Set(() => x => x.m_keyItem, null);
		return ProcessResult.Success;
	}

	public sealed record PrefabInfo(Door Door) : ProcessorPrefabInfo
	{
		public override bool IsValid => Door.m_keyItem?.gameObject.name == "CryptKey";
	}
}

public sealed class VagonProcessor : Processor<VagonProcessor.PrefabInfo>
{
	protected override ProcessResult Process(ServersideQoLZDO zdo, IReadOnlyList<Peer> peers, PrefabInfo prefabInfo)
	{
		var factor = prefabInfo.Vagon.m_itemWeightMassFactor;
		// For example, the cart prefab's 1.5 becomes 0.75; the processor stays subscribed so an
		// owner change is followed on each pass.
		zdo.Fields<Vagon>().Set(() => x => x.m_itemWeightMassFactor, PlayerProcessor.OwnerHasSacrified(zdo, "Megingjord") ? factor / 2 : factor);
		return ProcessResult.KeepSubscription;
	}

	public sealed record PrefabInfo(Vagon Vagon) : ProcessorPrefabInfo;
}
