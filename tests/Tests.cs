/*
 * xUnit tests that put both plugins on one fake manager object, drive them by sending Update, and
 * then check the outcome through the ZDOs in ZDOMan and the RPCs recorded in ZRoutedRpc. They
 * cover sacrificing items, boons that carry over to a rejoined player, placing the Obliterator
 * beside the forge, and its item upgrades.
 */
using System.Collections.Generic;
using System.Linq;
using ServersideQoL.ObliteratorOfPotential;
using ServersideQoL.Player;
using ServersideQoL.Utilities;
using UnityEngine;
using Xunit;
using ObliteratorConfig = ServersideQoL.ObliteratorOfPotential.Config;
using PlayerConfig = ServersideQoL.Player.Config;

public class Tests
{
	/// <summary>
	/// Load replaces this object, so SendMessage reaches only the latest pair of plugin instances.
	/// </summary>
	GameObject _bepInEx = null!;

	public Tests()
	{
		// Content is loaded first because AddComponent calls the plugins' Awake and Start at once.
		Content.Load();
		Load();
	}

	void Load()
	{
		_bepInEx = new("BepInEx_Manager");
		_bepInEx.AddComponent<PlayerPlugin>();
		_bepInEx.AddComponent<ObliteratorOfPotentialPlugin>();
	}

	void Frames()
	{
		for (var i = 0; i < 3; i++)
			_bepInEx.SendMessage("Update");
	}

	/// <summary>
	/// Matches by stable hash. For example, Objects("sign") returns each ZDO whose prefab equals
	/// "sign".GetStableHashCode().
	/// </summary>
	static ZDO[] Objects(string prefab) => ZDOMan.instance.GetObjects().Where(x => x.GetPrefab() == prefab.GetStableHashCode()).ToArray();

	List<string> Sacrifice(long playerID, params string[] items)
	{
		Content.Join(playerID, playerID, "Alice");
		var incinerator = Content.Create("incinerator", playerID);
		Content.SetItems(incinerator, items.Select(x => (x, 1)).ToArray());
		Frames();
		var steps = new List<string>();
		// Each step records the number of ShowMessage RPCs sent so far, a space, and then the text
		// of every sign joined by "|".
		Content.Incinerate(incinerator, playerID, playerID, () =>
		{
			Frames();
			steps.Add($"{ZRoutedRpc.instance.m_sent.Count(x => x.m_methodName == "ShowMessage")} {string.Join("|", Objects("sign").Select(x => x.Get("text", "")))}");
		});
		return steps;
	}

	[Theory]
	[InlineData(11, true)]
	[InlineData(12, false)]
	public void SacrificeGrantsBoonsAfterTheBurn(long playerID, bool canSacrificeWishbone)
	{
		PlayerConfig.Instance.CanSacrificeWishbone.Value = canSacrificeWishbone;
		var sign = $"0 <mark=#000000><color=white>Alice:<br>BeltStrength{(canSacrificeWishbone ? "<br>Wishbone" : "")}<size=45><br><br>";
		// Two steps show the sign with no message, then the sign is gone. Two messages are sent if
		// the Wishbone was taken, otherwise one.
		Assert.Equal([sign, sign, canSacrificeWishbone ? "2 " : "1 "], Sacrifice(playerID, "BeltStrength", "Wishbone"));
		// The first int parameter of each RPC_AddStatusEffect is read as the status effect.
		Assert.Equal(canSacrificeWishbone ? [StatusEffects.Megingjord, StatusEffects.Wishbone] : [StatusEffects.Megingjord],
			ZRoutedRpc.instance.m_sent.Where(x => x.m_methodName == "RPC_AddStatusEffect").Select(x => x.m_parameters.Read<int>()));
	}

	[Theory]
	[InlineData(13, true)]
	[InlineData(14, false)]
	public void BoonsFollowThePlayer(long playerID, bool sacrificed)
	{
		Sacrifice(playerID, sacrificed ? ["BeltStrength", "YagluthDrop", "CryptKey"] : []);
		// Removing the old player object makes the rejoined character a new ZDO, so boons must be
		// applied to it afresh.
		ZDOMan.instance.DestroyZDO(Objects("Player")[0]);
		var character = Content.Join(playerID, playerID, "Alice");
		var door = Content.Create("crypt_door", playerID);
		var cart = Content.Create("Cart", playerID);
		Frames();
		// With a sacrifice the new character gets two RPCs, the door holds a key item field and
		// the cart's mass factor is 0.75 instead of 1.5.
		Assert.Equal(sacrificed ? 2 : 0, ZRoutedRpc.instance.m_sent.Count(x => x.m_targetZDO == character));
		Assert.Equal(sacrificed, door.Has("Door.m_keyItem"));
		Assert.Equal(sacrificed ? 0.75f : 1.5f, cart.Get("Vagon.m_itemWeightMassFactor", 0f));
	}

	[Fact]
	public void ObliteratorIsPlacedBesideTheForgeOnce()
	{
		ObliteratorConfig.Instance.Enabled.Value = false;
		Content.Create("forge", x: 10, z: 5);
		Frames();
		Assert.Empty(Objects("incinerator"));
		ObliteratorConfig.Instance.Enabled.Value = true;
		Frames();
		// This adds a second set of plugins; Assert.Single checks that they do not place another
		// incinerator.
		Load();
		Frames();
		var obliterator = Assert.Single(Objects("incinerator"));
		// Expected beside the forge at (10, 5): one unit further along z and 0.25 lower.
		Assert.Equal(new(10, -0.25f, 6), obliterator.GetPosition());
		Assert.Equal("Obliterator of Potential", obliterator.Get("Container.m_name", ""));
		ObliteratorConfig.Instance.PlaceNearForgeOfPotential.Value = false;
		Frames();
		Assert.Empty(Objects("incinerator"));
	}

	[Theory]
	[InlineData(true, false, true)]
	[InlineData(false, false, false)]
	[InlineData(false, true, true)]
	public void ObliteratorUpgradesTheWeakerItem(bool nearForge, bool everyCanUpgrade, bool upgraded)
	{
		ObliteratorConfig.Instance.EveryObliteratorCanUpgrade.Value = everyCanUpgrade;
		Content.Create("forge");
		Frames();
		var incinerator = nearForge ? Objects("incinerator")[0] : Content.Create("incinerator");
		Content.SetItems(incinerator, ("UpgradeShard", 1), ("UpgradeShard", 3), ("SwordIron", 1), ("SwordBronze", 1), ("SwordBronze", 1), ("SwordIron", 1), ("SwordBronze", 1));
		// A single Update, so the sign is checked after the first frame only.
		_bepInEx.SendMessage("Update");
		Assert.Equal(upgraded, Objects("sign").Length > 0);
		var steps = new List<string>();
		Content.Incinerate(incinerator, 0, 0, () =>
		{
			Frames();
			steps.Add(string.Join("|", Content.GetItems(incinerator).Select(x => $"{x.m_dropPrefab.name} {x.m_quality} x{x.m_stack} {string.Join(",", x.m_customData.Values)}")));
		});
		// The first step is skipped and the second must be empty. After an upgrade, the third
		// holds two quality 4 bronze swords and two shards.
		Assert.Equal(["", upgraded ? "SwordBronze 4 x1 UpgradeShard:1;SwordIron:1;SwordBronze:1|SwordBronze 4 x1 UpgradeShard:1;SwordIron:1;SwordBronze:1|UpgradeShard 1 x2 " : ""], steps[1..]);
	}
}
