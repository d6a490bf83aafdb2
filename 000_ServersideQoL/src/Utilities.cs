/*
 * Prefab and status-effect name hashes that match those stored in ZDOs, plus small helpers.
 */
using System.Linq;
using UnityEngine;

namespace ServersideQoL.Utilities;

public static class Prefabs
{
	public static readonly int Sign = "sign".GetStableHashCode(), Incinerator = "incinerator".GetStableHashCode();
}

public static class StatusEffects
{
	public static readonly int Megingjord = "BeltStrength".GetStableHashCode(), Wishbone = "Wishbone".GetStableHashCode(), Demister = "Demister".GetStableHashCode();
}

public static class CreatorMarkers
{
	public const long DiscordAvatar = -1;
}

public static class Extensions
{
	const string CraftedFromItemDataKey = "SQoL:CraftedFrom";

	public static bool HasComponent<T>(this GameObject gameObject) => gameObject.GetComponent<T>() is not null;

	/// <summary>
	/// Stores "prefab:quality" for the three items joined by ";", e.g.
	/// "UpgradeShard:1;SwordBronze:1;SwordIron:2", replacing any earlier value.
	/// </summary>
	public static void SaveIngredients(this ItemDrop.ItemData item, ItemDrop.ItemData material, ItemDrop.ItemData sacrificed, ItemDrop.ItemData result)
		=> item.m_customData[CraftedFromItemDataKey] = string.Join(";", new[] { material, sacrificed, result }.Select(x => $"{x.m_dropPrefab.name}:{x.m_quality}"));
}
