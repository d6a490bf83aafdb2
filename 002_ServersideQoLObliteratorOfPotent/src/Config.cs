/*
 * Binds three boolean settings: a master switch, whether to place the special incinerator beside
 * the upgrade station, and whether every incinerator may upgrade gear.
 */
using BepInEx;
using BepInEx.Configuration;

namespace ServersideQoL.ObliteratorOfPotential;
public sealed class Config : ConfigBase<Config>
{
	public Config(ConfigFile cfg, Logger logger) : base(cfg, logger)
	{
		Enabled = BindEx(cfg, true, "Enables/disables the entire mod");
		PlaceNearForgeOfPotential = BindEx(cfg, true, "True to place an Obliterator of Potential near the Forge of Potential");
		// Defaults to false, so only the incinerator placed beside the upgrade station performs
		// upgrades.
		EveryObliteratorCanUpgrade = BindEx(cfg, false, "True to give every obliterator the power to upgrade gear, not just the one placed near the Forge of Potential");
	}

	public override ConfigEntry<bool> Enabled { get; }
	public ConfigEntry<bool> PlaceNearForgeOfPotential { get; }
	public ConfigEntry<bool> EveryObliteratorCanUpgrade { get; }
}
