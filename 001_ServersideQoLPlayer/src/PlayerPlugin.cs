/*
 * BepInEx plugin that builds the shared Config from its config file and registers the player,
 * crypt door, vagon and incinerator processors with the base class.
 */
using System;
using BepInEx;
using BepInEx.Configuration;

namespace ServersideQoL.Player;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class PlayerPlugin : ServersideQoLPluginBase<PlayerPlugin, Config>
{
	public const string Author = "CalneVo", PluginName = "ServersideQoL.Player", PluginGuid = Author + "." + PluginName;
	public const string PluginVersion = "2.4.3", PluginInformationalVersion = PluginVersion;

	DateTimeOffset BuildTimestamp { get; } = new(639284296389299142, TimeSpan.Zero);

	protected override Config CreateConfigSingleton(ConfigFile configFile, Logger logger) => new(configFile, logger);
	/// <summary>
	/// The processors are added in the chained order shown.
	/// </summary>
	protected override void RegisterProcessors(IProcessorCollection processors)
	{
		processors
			.Add<PlayerProcessor>()
			.Add<CryptDoorProcessor>()
			.Add<VagonProcessor>()
			.Add<IncineratorProcessor>();
	}

	void Awake()
	{
	}
}
