using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ServersideQoL;
using ServersideQoL.ObliteratorOfPotential;
using ServersideQoL.Player;
using ServersideQoL.Processors;
using ServersideQoL.Utilities;
using UnityEngine;
using Xunit;
using ObliteratorConfig = ServersideQoL.ObliteratorOfPotential.Config;
using PlayerConfig = ServersideQoL.Player.Config;

public class Tests
{
	GameObject _bepInEx = null!;

	public Tests()
	{
		Probe.Calls = "";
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

	static ZDO[] Objects(string prefab) => ZDOMan.instance.GetObjects().Where(x => x.GetPrefab() == prefab.GetStableHashCode()).ToArray();

	// After each step of the burn: the messages sent and the signs shown.
	List<string> Sacrifice(long playerID, params string[] items)
	{
		Content.Join(playerID, playerID, "Alice");
		var incinerator = Content.Create("incinerator", playerID);
		Content.SetItems(incinerator, items.Select(x => (x, 1)).ToArray());
		Frames();
		var steps = new List<string>();
		Content.Incinerate(incinerator, playerID, playerID, () =>
		{
			Frames();
			steps.Add($"{ZRoutedRpc.instance.m_sent.Count(x => x.m_methodName == "ShowMessage")} {string.Join("|", Objects("sign").Select(x => x.Get("text", "")))}");
		});
		return steps;
	}

	[Fact]
	public void SacrificeGrantsBoonsAfterTheBurn()
	{
		var sign = "0 <mark=#000000><color=white>Alice:<br>Megingjord<br>Wishbone<size=45><br><br>";
		Assert.Equal([sign, sign, "2 "], Sacrifice(11, "BeltStrength", "Wishbone"));
		Assert.Equal([StatusEffects.Megingjord, StatusEffects.Wishbone], ZRoutedRpc.instance.m_sent.Where(x => x.m_methodName == "RPC_AddStatusEffect").Select(x => x.m_parameters.Read<int>()));
		Assert.True(PlayerProcessor.HasSacrifiedMegingjord(new(11)));
	}

	[Fact]
	public void SwitchedOffSacrificeIsIgnored()
	{
		PlayerConfig.Instance.CanSacrificeWishbone.Value = false;
		Assert.Equal("1 ", Sacrifice(12, "BeltStrength", "Wishbone")[^1]);
	}

	[Fact]
	public void UnknownPlayerIsLogged()
	{
		var console = new StringWriter();
		Console.SetOut(console);
		Frames();
		Content.Incinerate(Content.Create("incinerator"), 99, 99, Frames);
		Assert.Contains("[Warning:ServersideQoL.Player] Player state for peerID=99 or playerID=99 not found", $"{console}");
	}

	[Fact]
	public void RespawnedCharacterGetsBoonsAgain()
	{
		Sacrifice(13, "BeltStrength", "YagluthDrop");
		ZDOMan.instance.DestroyZDO(Objects("Player")[0]);
		var character = Content.Join(13, 13, "Alice");
		Frames();
		Assert.Equal(2, ZRoutedRpc.instance.m_sent.Count(x => x.m_targetZDO == character));
	}

	[Theory]
	[InlineData(14, true)]
	[InlineData(15, false)]
	public void CryptDoorAndCartFollowTheOwnersSacrifices(long playerID, bool sacrificed)
	{
		PlayerProcessor.SetSacrifiedCryptKey(new(playerID), sacrificed);
		PlayerProcessor.SetSacrifiedMegingjord(new(playerID), sacrificed);
		Content.Join(playerID, playerID, "Bob");
		var door = Content.Create("crypt_door", playerID);
		var cart = Content.Create("Cart", playerID);
		Frames();
		Assert.Equal(sacrificed, door.Has("Door.m_keyItem"));
		Assert.Equal(sacrificed ? 0.75f : 1.5f, cart.Get("Vagon.m_itemWeightMassFactor", 0f));
	}

	[Fact]
	public void ObliteratorIsPlacedBesideTheForgeOnce()
	{
		Content.Create("forge", x: 10, z: 5);
		Frames();
		Load();
		Frames();
		var obliterator = Assert.Single(Objects("incinerator"));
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
		Content.SetItems(incinerator, ("UpgradeShard", 3), ("SwordIron", 1), ("SwordBronze", 1));
		Frames();
		var counts = new List<int>();
		Content.Incinerate(incinerator, 0, 0, () =>
		{
			Frames();
			counts.Add(Content.GetItems(incinerator).Count);
		});
		Assert.Equal([3, 0, upgraded ? 2 : 0], counts);
		Assert.Equal(upgraded ? ["SwordBronze 4 x1 UpgradeShard:1;SwordIron:1;SwordBronze:1", "UpgradeShard 1 x2 "] : [],
			Content.GetItems(incinerator).Select(x => $"{x.m_dropPrefab.name} {x.m_quality} x{x.m_stack} {string.Join(",", x.m_customData.Values)}"));
	}

	[Fact]
	public void PipelineOrdersProcessorsAndSkipsDoneOrDisabledOnesUntilASettingChanges()
	{
		Content.Create("crypt_door");
		((IProcessorCollection)_bepInEx.GetComponent<PlayerPlugin>()!).Add<E>().Add<D>().Add<C>().Add<B>().Add<A>();
		Frames();
		Assert.Equal("ABCDE", Probe.Calls);
		PlayerConfig.Instance.Enabled.Value = false;
		Frames();
		PlayerConfig.Instance.Enabled.Value = true;
		Frames();
		Assert.Equal("ABCDEABCDE", Probe.Calls);
	}
}

public abstract class Probe : Processor<Probe.PrefabInfo>
{
	public static string Calls = "";

	protected override ProcessResult Process(ServersideQoLZDO zdo, IReadOnlyList<Peer> peers, PrefabInfo prefabInfo)
	{
		Calls += GetType().Name;
		return ProcessResult.Success;
	}

	public record PrefabInfo(Door Door) : ProcessorPrefabInfo;
}

[RunBefore("B")] public class A : Probe;
[Processor("B"), RunBefore<C>] public class B : Probe;
[RunBefore("not loaded")] public class C : Probe;
[RunAfter<C>] public class D : Probe;
[DependsOn<D>] public class E : Probe;
