/*
 * Base for plug-ins. Start builds the config singleton and registers the plug-in's processors
 * through Add, and they all share the config's Enabled entry. Update hands each frame to the
 * shared pipeline, which only the driving plug-in runs.
 */
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ServersideQoL.Processors;

namespace ServersideQoL;

public interface IProcessorCollection
{
	IProcessorCollection Add<T>() where T : Processor, new();
}

public abstract class ServersideQoLPluginBase<TPlugin, TConfig> : BaseUnityPlugin, IProcessorCollection where TConfig : ConfigBase<TConfig>
{
	protected abstract TConfig CreateConfigSingleton(ConfigFile configFile, Logger logger);
	protected abstract void RegisterProcessors(IProcessorCollection processors);

	void Start()
	{
		ConfigBase<TConfig>.Instance = CreateConfigSingleton(Config, new(Logger));
		RegisterProcessors(this);
		// Any setting change makes the next pass re-sort, re-initialize and offer every object
		// again.
		Config.SettingChanged += (_, _) => Processor.Initialized = false;
	}

	void Update() => Processor.Update(this);

	IProcessorCollection IProcessorCollection.Add<T>()
	{
		Processor.Register(this, new T(), ConfigBase<TConfig>.Instance.Enabled, new(Logger));
		return this;
	}
}

public abstract class ConfigBase<T> where T : ConfigBase<T>
{
	/// <summary>
	/// Counts BindEx calls to pick the property that names the next setting, so calls must follow
	/// declaration order: the third call takes the third ConfigEntry property's name.
	/// </summary>
	int _bound;

	protected ConfigBase(ConfigFile cfg, Logger logger) { }

	public static T Instance { get; internal set; } = null!;
	public abstract ConfigEntry<bool> Enabled { get; }

	// Settings are bound in the order their properties are declared, each named after its property.
	protected ConfigEntry<TValue> BindEx<TValue>(ConfigFile cfg, TValue defaultValue, string description)
		=> cfg.Bind("General", GetType().GetProperties().Where(x => x.PropertyType.Name == "ConfigEntry`1").ElementAt(_bound++).Name, defaultValue, description);
}

public sealed class Logger(ManualLogSource source)
{
	public void LogWarning(string message) => source.LogWarning(message);
}

public readonly record struct PlayerID(long Value);
public sealed record Peer(long ID);
