// Stand-in for BepInEx: only the members this project calls.
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	public class BepInPlugin : Attribute
	{
		public BepInPlugin(string GUID, string Name, string Version) { }
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		public ConfigFile Config { get; } = new();
		protected ManualLogSource Logger { get; }

		protected BaseUnityPlugin() => Logger = new(GetType().Name);
	}
}

namespace BepInEx.Configuration
{
	public class ConfigFile
	{
		public event EventHandler? SettingChanged;
		/// <summary>
		/// Ignores section, key and description and reads no file, unlike BepInEx, which loads any
		/// saved value.
		/// </summary>
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => new(this, defaultValue);
		internal void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
	}

	public class ConfigEntry<T>(ConfigFile file, T defaultValue)
	{
		T _value = defaultValue;

		public T Value { get => _value; set { _value = value; file.OnSettingChanged(); } }
	}
}

namespace BepInEx.Logging
{
	public class ManualLogSource(string sourceName)
	{
		public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
	}
}
