// Stand-in for the game's own assembly: only the members this project calls, and a small set of its content.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
	/// <summary>
	/// Not the game's hash function, so these hashes agree only with others made by this stub.
	/// </summary>
	public static int GetStableHashCode(this string text) => text.Aggregate(unchecked((int)2166136261), (hash, c) => (hash ^ c) * 16777619);
}

public class ZDO(int prefab, Vector3 position)
{
	readonly Dictionary<string, object?> _vars = [];
	Quaternion _rotation = new(0, 0, 0, 1);
	long _owner;

	public uint DataRevision { get; private set; }
	public int GetPrefab() => prefab;
	public Vector3 GetPosition() => position;
	public Quaternion GetRotation() => _rotation;
	public void SetRotation(Quaternion rotation) => _rotation = rotation;
	public long GetOwner() => _owner;
	public void SetOwner(long owner) => _owner = owner;
	public bool Has(string name) => _vars.ContainsKey(name);
	public T Get<T>(string name, T defaultValue) => _vars.TryGetValue(name, out var value) && value is T t ? t : defaultValue;
	public void Set(string name, object? value) => (_vars[name], DataRevision) = (value, DataRevision + 1);
}

public class ZDOMan
{
	public static ZDOMan instance = null!;
	readonly List<ZDO> _objects = [];
	public Action<ZDO>? m_onZDODestroyed;

	public IReadOnlyList<ZDO> GetObjects() => _objects;
	public ZDO CreateNewZDO(Vector3 position, int prefabHash) { _objects.Add(new(prefabHash, position)); return _objects[^1]; }
	public void DestroyZDO(ZDO zdo) { if (_objects.Remove(zdo)) m_onZDODestroyed?.Invoke(zdo); }
}

public class ZNetPeer(long uid) { public long m_uid = uid; }

public class ZNet
{
	public static ZNet instance = null!;
	readonly List<ZNetPeer> _peers = [];
	public List<ZNetPeer> GetPeers() => _peers;
}

/// <summary>
/// Holds the written objects in a list and casts them back on Read, whereas the game's package
/// serializes to bytes.
/// </summary>
public class ZPackage(params object?[] values)
{
	readonly List<object?> _values = [.. values];
	int _position;

	public void Write(object? value) => _values.Add(value);
	public T Read<T>() => (T)_values[_position++]!;
	public void SetPos(int position) => _position = position;
	public override string ToString() => string.Join(", ", _values);
}

public class ZRoutedRpc
{
	public static ZRoutedRpc instance = null!;
	public static event Action<RoutedRPCData>? Routing;
	public readonly List<RoutedRPCData> m_sent = [];

	/// <summary>
	/// Only records the call in m_sent, whereas the game sends it over the network.
	/// </summary>
	public void InvokeRoutedRPC(long targetPeerID, ZDO? targetZDO, string methodName, params object?[] parameters)
		=> m_sent.Add(new() { m_targetPeerID = targetPeerID, m_targetZDO = targetZDO, m_methodName = methodName, m_parameters = new(parameters) });

	public void RouteRPC(long senderPeerID, ZDO targetZDO, string methodName, params object?[] parameters)
	{
		InvokeRoutedRPC(targetZDO.GetOwner(), targetZDO, methodName, parameters);
		m_sent[^1].m_senderPeerID = senderPeerID;
		Routing?.Invoke(m_sent[^1]);
	}

	public class RoutedRPCData { public long m_senderPeerID, m_targetPeerID; public ZDO? m_targetZDO; public string m_methodName = ""; public ZPackage m_parameters = new(); }
}

public class ZNetScene
{
	public static ZNetScene instance = null!;
	public readonly List<GameObject> m_prefabs = [];
	public GameObject? GetPrefab(int hash) => m_prefabs.Find(x => x.name.GetStableHashCode() == hash);
}

public class ObjectDB
{
	public static ObjectDB instance = null!;
	public readonly List<ItemDrop> m_items = [];
	public readonly List<Recipe> m_recipes = [];
	public ItemDrop GetItemPrefab(string name) => m_items.Find(x => x.gameObject.name == name)!;
}

public class Recipe { public ItemDrop? m_item; public Piece.Requirement[] m_resources = []; }
public class Piece : MonoBehaviour { public class Requirement { public ItemDrop? m_resItem; public bool m_upgraderResource; } }
public class PieceTable : MonoBehaviour { }
public class Incinerator : MonoBehaviour { }
public class Player : MonoBehaviour { }
public class CraftingStation : MonoBehaviour { public bool m_upgrader; }
public class Container : MonoBehaviour { public string m_name = ""; }
public class Door : MonoBehaviour { public ItemDrop? m_keyItem; }
public class Vagon : MonoBehaviour { public float m_itemWeightMassFactor; }
public class Skills { public enum SkillType { None } }
public class MessageHud { public enum MessageType { Center = 2 } }
public class HitData { public struct DamageTypes { public float m_slash; public readonly float GetTotalDamage() => m_slash; } }

public class ItemDrop : MonoBehaviour
{
	public ItemData m_itemData = new();

	public class ItemData
	{
		public enum ItemType { None, OneHandedWeapon, Chest, Legs, Helmet, Shoulder }

		public class SharedData
		{
			public string m_name = "";
			public ItemType m_itemType;
			public Skills.SkillType m_skillType;
			public float m_armor, m_armorPerLevel, m_blockPower, m_blockPowerPerLevel;
			public HitData.DamageTypes m_damages, m_damagesPerLevel;
		}

		public SharedData m_shared = new();
		public GameObject m_dropPrefab = null!;
		public int m_stack = 1, m_quality = 1;
		public Dictionary<string, string> m_customData = [];

		public float GetArmor() => m_shared.m_armor + (m_quality - 1) * m_shared.m_armorPerLevel;
		public float GetBaseBlockPower() => m_shared.m_blockPower + (m_quality - 1) * m_shared.m_blockPowerPerLevel;
		public HitData.DamageTypes GetDamage() => new() { m_slash = m_shared.m_damages.m_slash + (m_quality - 1) * m_shared.m_damagesPerLevel.m_slash };

		public ItemData Clone() { var clone = (ItemData)MemberwiseClone(); clone.m_customData = new(m_customData); return clone; }
	}
}

public class Inventory
{
	public List<ItemDrop.ItemData> Items { get; } = [];

	/// <summary>
	/// Stores cloned item objects rather than serialized data as the game does.
	/// </summary>
	public void Save(ZPackage package) => package.Write(Items.Select(x => x.Clone()).ToList());

	public void Load(ZPackage package) { package.SetPos(0); Items.AddRange(package.Read<List<ItemDrop.ItemData>>().Select(x => x.Clone())); }
}

public class Localization
{
	public static Localization instance = new();
	readonly Dictionary<string, string> _words = [];

	public void AddWord(string key, string word) => _words[key] = word;
	public string Localize(string text) => _words.Aggregate(text, (current, word) => current.Replace("$" + word.Key, word.Value));
}

public static class Content
{
	public static void Load()
	{
		(ZNet.instance, ZDOMan.instance, ZRoutedRpc.instance, ZNetScene.instance, ObjectDB.instance, Localization.instance) = (new(), new(), new(), new(), new(), new());
		foreach (var (name, damage) in new[] { ("UpgradeShard", 0), ("BeltStrength", 0), ("CryptKey", 0), ("Wishbone", 0), ("YagluthDrop", 0), ("SwordBronze", 20), ("SwordIron", 35) })
		{
			var item = new GameObject(name).AddComponent<ItemDrop>();
			var shared = item.m_itemData.m_shared;
			(item.m_itemData.m_dropPrefab, shared.m_name) = (item.gameObject, name);
			if (damage > 0)
			{
				(shared.m_itemType, shared.m_damages.m_slash, shared.m_damagesPerLevel.m_slash) = (ItemDrop.ItemData.ItemType.OneHandedWeapon, damage, 6);
				ObjectDB.instance.m_recipes.Add(new() { m_item = item, m_resources = [new() { m_resItem = ObjectDB.instance.m_items[0], m_upgraderResource = true }] });
			}
			ObjectDB.instance.m_items.Add(item);
		}
		Prefab("Player").AddComponent<Player>();
		var incinerator = Prefab("incinerator");
		incinerator.AddComponent<Incinerator>();
		incinerator.AddComponent<Container>().m_name = "$piece_incinerator";
		incinerator.AddComponent<Piece>();
		incinerator.AddComponent<PieceTable>();
		Localization.instance.AddWord("piece_incinerator", "Obliterator");
		Prefab("forge").AddComponent<CraftingStation>().m_upgrader = true;
		Prefab("crypt_door").AddComponent<Door>().m_keyItem = ObjectDB.instance.GetItemPrefab("CryptKey");
		Prefab("Cart").AddComponent<Vagon>().m_itemWeightMassFactor = 1.5f;
	}

	static GameObject Prefab(string name) { ZNetScene.instance.m_prefabs.Add(new(name)); return ZNetScene.instance.m_prefabs[^1]; }

	public static ZDO Create(string prefab, long owner = 0, float x = 0, float z = 0)
	{
		var zdo = ZDOMan.instance.CreateNewZDO(new(x, 0, z), prefab.GetStableHashCode());
		zdo.SetOwner(owner);
		return zdo;
	}

	public static ZDO Join(long peerID, long playerID, string playerName)
	{
		ZNet.instance.GetPeers().Add(new(peerID));
		var player = Create("Player", peerID);
		player.Set("playerID", playerID);
		player.Set("playerName", playerName);
		return player;
	}

	public static List<ItemDrop.ItemData> GetItems(ZDO container)
	{
		var inventory = new Inventory();
		if (container.Get<ZPackage?>("items", null) is { } package)
			inventory.Load(package);
		return inventory.Items;
	}

	public static void SetItems(ZDO container, params (string Name, int Stack)[] items)
	{
		var inventory = new Inventory();
		foreach (var (name, stack) in items)
		{
			inventory.Items.Add(ObjectDB.instance.GetItemPrefab(name).m_itemData.Clone());
			inventory.Items[^1].m_stack = stack;
		}
		var package = new ZPackage();
		inventory.Save(package);
		container.Set("items", package);
	}

	public static void Incinerate(ZDO incinerator, long peerID, long playerID, Action frames)
	{
		ZRoutedRpc.instance.RouteRPC(peerID, incinerator, "RPC_RequestIncinerate", playerID);
		ZRoutedRpc.instance.RouteRPC(incinerator.GetOwner(), incinerator, "RPC_AnimateLever");
		frames();
		SetItems(incinerator);
		frames();
		ZRoutedRpc.instance.RouteRPC(incinerator.GetOwner(), incinerator, "RPC_AnimateLeverReturn");
		frames();
	}
}
