// The host: BepInEx loads both plug-ins into a game server of stand-ins, where one player plays.
using System;
using System.Linq;
using ServersideQoL.ObliteratorOfPotential;
using ServersideQoL.Player;
using UnityEngine;

Content.Load();
var bepInEx = new GameObject("BepInEx_Manager");
bepInEx.AddComponent<PlayerPlugin>();
bepInEx.AddComponent<ObliteratorOfPotentialPlugin>();
void Frames()
{
	// Unity's SendMessage calls Update on both plug-ins; only the driver runs a pass.
	for (var i = 0; i < 3; i++)
		bepInEx.SendMessage("Update");
}
void Burn(ZDO incinerator, params (string, int)[] items)
{
	Content.SetItems(incinerator, items);
	Frames();
	// The sign is taken to be the last object with a text value.
	Console.WriteLine($"  sign: {ZDOMan.instance.GetObjects().Last(x => x.Has("text")).Get("text", "")}");
	// Peer 1 with player 1001 requests the burn; the lever RPCs go to the container's owner.
	Content.Incinerate(incinerator, 1, 1001, Frames);
}

Content.Join(1, 1001, "Alice");
Console.WriteLine("Alice puts Megingjord and the Wishbone in an incinerator and pulls the lever:");
Burn(Content.Create("incinerator", 1), ("BeltStrength", 1), ("Wishbone", 1));
Content.Create("forge", x: 10, z: 5);
Frames();
// The last object with a Container name override; making peer 1 its owner routes the lever RPCs to
// Alice.
var obliterator = ZDOMan.instance.GetObjects().Last(x => x.Has("Container.m_name"));
obliterator.SetOwner(1);
Console.WriteLine($"An upgrade station at (10, 0, 5) gets the {obliterator.Get("Container.m_name", "")} at {obliterator.GetPosition()}.");
Console.WriteLine("Alice puts 3 upgrade shards, an iron and a bronze sword in and pulls the lever:");
Burn(obliterator, ("UpgradeShard", 3), ("SwordIron", 1), ("SwordBronze", 1));
Console.WriteLine("The clients received:");
// Only status effects and messages; the parameters print as their values joined by commas.
foreach (var rpc in ZRoutedRpc.instance.m_sent.Where(x => x.m_methodName is "RPC_AddStatusEffect" or "ShowMessage"))
	Console.WriteLine($"  {rpc.m_methodName} to peer {rpc.m_targetPeerID}: {rpc.m_parameters}");
Console.WriteLine("The obliterator holds:");
// Reads the items package written back after the burn.
foreach (var item in Content.GetItems(obliterator))
	Console.WriteLine($"  {item.m_dropPrefab.name} quality {item.m_quality} x{item.m_stack} {string.Join(", ", item.m_customData)}");
