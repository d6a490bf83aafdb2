/*
 * Raises the quality of gear inside an incinerator by consuming an upgrade material and a stronger
 * sacrificed item. The processor places one such incinerator beside the first upgrade station it
 * sees, renames it, and keeps it in _obliteratorOfPotential. Initialize recovers that incinerator
 * from objects already placed, or destroys it when placement is off. Initialize also builds
 * _itemsByUpgrader from the recipe database, and Process uses that map to pair each material with
 * the gear it upgrades. Consumed items are reserved through IncineratorRegistryProcessor and the
 * upgraded copy is handed back as a conversion result, which is why this processor is declared to
 * run before that registry.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using UnityEngine;
using ServersideQoL.Processors;
using ServersideQoL.Utilities;

namespace ServersideQoL.ObliteratorOfPotential;

[Processor(Id)]
[RunBefore<IncineratorRegistryProcessor>]
[RunBefore("1076579e-2a9c-45db-a85c-949f89ea266c")]
public sealed class IncineratorProcessor : Processor<IncineratorProcessor.PrefabInfo>
{
	public const string Id = "2006ea3b-d05a-49bb-9d59-28b19a4bd7f7";

	private const string CraftedFromItemDataKey = "SQoL:CraftedFrom";
	private ServersideQoLZDO? _obliteratorOfPotential;

	public sealed record PrefabInfo : ProcessorPrefabInfo
	{
		[MemberNotNullWhen(true, nameof(Container))]
		public bool IsIncinerator { get; private set; }
		public Container? Container { get; private set; }

		public bool IsUpgradeStation { get; private set; }

		/// <summary>
		/// The getter sets the flags as a side effect, and the upgrade station is checked first, so
		/// a prefab that is both an upgrader and an incinerator counts only as an upgrade station.
		/// </summary>
		public override bool IsValid
		{
			get
			{
				if (this.PrefabInfo.GetComponent<CraftingStation>() is { m_upgrader: true })
					return this.IsUpgradeStation = true;

				if ((this.Container = this.PrefabInfo.GetComponent<Container>()) is null)
					return false;

				if (!this.PrefabInfo.HasComponent<Incinerator>() || !this.PrefabInfo.HasComponent<Piece>() || !this.PrefabInfo.HasComponent<PieceTable>())
					return false;

				return this.IsIncinerator = true;
			}
		}
	}

	/// <summary>
	/// Maps each upgrade material prefab to the prefabs of every recipe that lists it as an upgrade
	/// resource; Initialize fills it only while it is empty, so it is built once.
	/// </summary>
	readonly Dictionary<GameObject, HashSet<GameObject>> _itemsByUpgrader = [];

	protected override void Initialize()
	{
		if (_obliteratorOfPotential == null)
		{
			// Takes the first already placed object whose prefab is an incinerator.
			_obliteratorOfPotential = this.PlacedObjects.FirstOrDefault(x =>
			{
				var prefabInfo = GetProcessorPrefabInfo(x);
				return prefabInfo != null && prefabInfo.IsIncinerator;
			});
		}

		if (_obliteratorOfPotential != null)
		{
			if (Config.Instance.PlaceNearForgeOfPotential.Value)
			{
				_obliteratorOfPotential.Fields<Container>()
					.Set(() => x => x.m_name, $"{Localization.instance.Localize(GetProcessorPrefabInfo(_obliteratorOfPotential).Container!.m_name)} of Potential");
			}
			else
			{
				// Clearing the field lets Process place a new incinerator once the setting is
				// enabled again.
				this.DestroyObject(_obliteratorOfPotential);
				_obliteratorOfPotential = null;
			}
		}

		if (_itemsByUpgrader.Count == 0)
		{
			foreach (var recipe in ObjectDB.instance.m_recipes)
			{
				if (recipe is not null && recipe.m_item is not null && recipe.m_resources != null)
				{
					foreach (var resource in recipe.m_resources)
					{
						if (resource != null && resource.m_resItem is not null && resource.m_upgraderResource)
						{
							if (!_itemsByUpgrader.TryGetValue(resource.m_resItem.gameObject, out var recipes))
								_itemsByUpgrader.Add(resource.m_resItem.gameObject, recipes = []);
							recipes.Add(recipe.m_item.gameObject);
						}
					}
				}
			}
		}
	}

	protected override ProcessResult Process(ServersideQoLZDO zdo, IReadOnlyList<Peer> peers, PrefabInfo prefabInfo)
	{
		if (prefabInfo.IsUpgradeStation)
		{
			// Only one special incinerator is placed; further upgrade stations are ignored once it
			// exists.
			if (!Config.Instance.PlaceNearForgeOfPotential.Value || _obliteratorOfPotential != null)
				return ProcessResult.Success;

			// Places it one unit ahead along the station's facing and a quarter unit lower, so a
			// station at (10, 0, 5) facing +z gives (10, -0.25, 6).
			var position = zdo.ZDO.GetPosition();
			position += zdo.ZDO.GetRotation() * Vector3.forward * 1;
			position.y -= 0.25f;
			_obliteratorOfPotential = this.PlacePiece(position, Utilities.Prefabs.Incinerator, zdo.ZDO.GetRotation(),
				CreatorMarkers.DiscordAvatar);
			_obliteratorOfPotential.Fields<Container>()
				.Set(() => x => x.m_name, $"{Localization.instance.Localize(GetProcessorPrefabInfo(_obliteratorOfPotential).Container!.m_name)} of Potential");
			return ProcessResult.Success;
		}
		else if (prefabInfo.IsIncinerator)
		{
			if (!ReferenceEquals(zdo, _obliteratorOfPotential) && !Config.Instance.EveryObliteratorCanUpgrade.Value)
				return ProcessResult.Success;

			foreach (var material in Instance<IncineratorRegistryProcessor>().GetAvailableItems(zdo))
			{
				// Only upgrade materials are keys of _itemsByUpgrader; itemVariants holds the gear
				// their recipes produce.
				if (_itemsByUpgrader.TryGetValue(material.m_dropPrefab, out var itemVariants))
				{
					// Counts the material units left; it drops by one per upgrade and is compared
					// to m_stack to tell whether any unit was used yet.
					var oldStackSize = material.m_stack;
					for (var i = 0; i < material.m_stack; i++)
					{
						foreach (var sacrificedItem in Instance<IncineratorRegistryProcessor>().GetAvailableItems(zdo))
						{
							if (material == sacrificedItem || !itemVariants.Contains(sacrificedItem.m_dropPrefab))
								continue;

							// Armor pieces are compared by armor alone, everything else by base
							// block power and total damage.
							bool isArmor = sacrificedItem.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Shoulder or ItemDrop.ItemData.ItemType.Legs;
							var sacrificedArmor = isArmor ? sacrificedItem.GetArmor() : 0;
							var sacrificedBlockPower = isArmor ? 0 : sacrificedItem.GetBaseBlockPower();
							var sacrificedDamage = isArmor ? 0 : sacrificedItem.GetDamage().GetTotalDamage();

							// Don't upgrade items with zero value
							if (sacrificedArmor <= 0 && sacrificedBlockPower <= 0 && sacrificedDamage <= 0)
								continue;

							// The result must be a third item with the same item type and skill,
							// must grow per level, and must be weaker than the sacrificed item in
							// each stat it grows in.
							foreach (var result in Instance<IncineratorRegistryProcessor>().GetAvailableItems(zdo))
							{
								if (ReferenceEquals(result, material) || ReferenceEquals(result, sacrificedItem))
									continue;
								if (result.m_shared.m_itemType != sacrificedItem.m_shared.m_itemType)
									continue;
								if (result.m_shared.m_skillType != sacrificedItem.m_shared.m_skillType)
									continue;
								if (isArmor)
								{
									if (result.m_shared.m_armorPerLevel <= 0)
										continue;
									if (result.GetArmor() >= sacrificedArmor)
										continue;
								}
								else
								{
									if (result.m_shared.m_blockPowerPerLevel <= 0 && result.m_shared.m_damagesPerLevel.GetTotalDamage() <= 0)
										continue;
									if (result.m_shared.m_blockPowerPerLevel > 0 && result.GetBaseBlockPower() >= sacrificedBlockPower)
										continue;
									if (result.m_shared.m_damagesPerLevel.GetTotalDamage() > 0 && result.GetDamage().GetTotalDamage() >= sacrificedDamage)
										continue;
								}

								ItemDrop.ItemData? upgraded = null;
								// Raises the clone's quality one step at a time until a growing
								// stat reaches the sacrificed value; if each step adds 2 armor, 20
								// against 25 takes three steps (22, 24, 26).
								while (true)
								{
									if (isArmor)
									{
										if (result.m_shared.m_armorPerLevel > 0 && (upgraded ??= result.Clone()).GetArmor() >= sacrificedArmor)
											break;
									}
									else
									{
										if (result.m_shared.m_blockPowerPerLevel > 0 && (upgraded ??= result.Clone()).GetBaseBlockPower() >= sacrificedBlockPower)
											break;
										if (result.m_shared.m_damagesPerLevel.GetTotalDamage() > 0 && (upgraded ??= result.Clone()).GetDamage().GetTotalDamage() >= sacrificedDamage)
											break;
									}

									// Stays null only when no stat grows per level, which ends the
									// loop.
									if (upgraded is null)
										break;
									upgraded.m_quality++;
								}

								// An unchanged quality means nothing was gained, so no items are
								// consumed.
								if (upgraded is not null && upgraded.m_quality != result.m_quality && oldStackSize > 0)
								{
									upgraded.SaveIngredients(material, sacrificedItem, result);
									// The material is reserved only on its first use; later uses
									// only lower oldStackSize.
									if (oldStackSize == material.m_stack)
										Instance<IncineratorRegistryProcessor>().ReserveItem(material);
									Instance<IncineratorRegistryProcessor>().ReserveItem(sacrificedItem);
									Instance<IncineratorRegistryProcessor>().ReserveItem(result);
									Instance<IncineratorRegistryProcessor>().AddConversionResult(upgraded, visualize: true);
									oldStackSize--;
									break;
								}
							}
						}
					}

					// When some units were used and some remain, a copy with the remaining count
					// is returned, so a stack of 3 used once comes back as 2.
					if (oldStackSize > 0 && oldStackSize != material.m_stack)
					{
						var oldStack = material.Clone();
						oldStack.m_stack = oldStackSize;
						Instance<IncineratorRegistryProcessor>().AddConversionResult(oldStack, visualize: true);
					}
				}
			}
			return ProcessResult.Continue;
		}
		return ProcessResult.Success;
	}
}
