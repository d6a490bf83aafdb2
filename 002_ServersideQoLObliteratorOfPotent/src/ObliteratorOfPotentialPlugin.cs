/*
 * Registers the mod with BepInEx under an identifier made from the author and plugin names,
 * creates its config singleton from the config file, and registers the incinerator processor as
 * its only processor.
 */
using System;
using BepInEx;
using BepInEx.Configuration;

namespace ServersideQoL.ObliteratorOfPotential;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class ObliteratorOfPotentialPlugin : ServersideQoLPluginBase<ObliteratorOfPotentialPlugin, Config>
{
	public const string Author = "CalneVo";
	public const string PluginName = "ServersideQoL.ObliteratorOfPotential";
	/// <summary>
	/// An interpolated constant, so the identifier is the author name, a dot, then the plugin name.
	/// </summary>
	public const string PluginGuid = $"{Author}.{PluginName}";
	public const string PluginVersion = "2.6.1";
	public const string PluginInformationalVersion = PluginVersion;

	DateTimeOffset BuildTimestamp { get; } = new DateTimeOffset(639307061971835145, TimeSpan.Zero);

	protected override Config CreateConfigSingleton(ConfigFile configFile, Logger logger)
		=> new(configFile, logger);

	protected override void RegisterProcessors(IProcessorCollection processors)
	{
		processors.Add<IncineratorProcessor>();
	}

	void Awake() { }
}
