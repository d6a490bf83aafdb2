// The host's part: BepInEx loads both plug-ins into a game server built from the stand-ins, where one player plays.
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
	for (var i = 0; i < 3; i++)
		bepInEx.SendMessage("Update");
	foreach (var sign in ZDOMan.instance.GetObjects().Where(x => x.Has("text")))
		Console.WriteLine($"  sign: {sign.Get("text", "")}");
}

Console.WriteLine("Alice joins, puts Megingjord and the Wishbone into an incinerator and pulls the lever:");
Content.Join(1, 1001, "Alice");
var incinerator = Content.Create("incinerator", 1);
Content.SetItems(incinerator, ("BeltStrength", 1), ("Wishbone", 1));
Frames();
Content.Incinerate(incinerator, 1, 1001, Frames);
Console.WriteLine("An upgrade station is built at (10, 0, 5); Alice puts 3 upgrade shards, an iron and a bronze sword into");
Content.Create("forge", x: 10, z: 5);
Frames();
var obliterator = ZDOMan.instance.GetObjects().Last(x => x.Has("Container.m_name"));
Console.WriteLine($"  {obliterator.Get("Container.m_name", "")} at {obliterator.GetPosition()} and pulls the lever:");
obliterator.SetOwner(1);
Content.SetItems(obliterator, ("UpgradeShard", 3), ("SwordIron", 1), ("SwordBronze", 1));
Frames();
Content.Incinerate(obliterator, 1, 1001, Frames);
Console.WriteLine("The clients received:");
foreach (var rpc in ZRoutedRpc.instance.m_sent.Where(x => x.m_methodName is "RPC_AddStatusEffect" or "ShowMessage"))
	Console.WriteLine($"  {rpc.m_methodName} to peer {rpc.m_targetPeerID}: {rpc.m_parameters}");
Console.WriteLine("The obliterator holds:");
foreach (var item in Content.GetItems(obliterator))
	Console.WriteLine($"  {item.m_dropPrefab.name} quality {item.m_quality} x{item.m_stack} {string.Join(", ", item.m_customData)}");
