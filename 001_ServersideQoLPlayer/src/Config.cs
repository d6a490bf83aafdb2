/*
 * Declares the Player plug-in's settings; each BindEx call in the constructor must stand in the
 * same order as the property it fills.
 */
using BepInEx.Configuration;

namespace ServersideQoL.Player;

public sealed class Config : ConfigBase<Config>
{
	public Config(ConfigFile cfg, Logger logger) : base(cfg, logger)
	{
		Enabled = BindEx(cfg, true, "Enables/disables the entire mod");
		CanSacrificeMegingjord = BindEx(cfg, true, "True to allow sacrificing Megingjord");
		CanSacrificeCryptKey = BindEx(cfg, true, "True to allow sacrificing a crypt key");
		CanSacrificeWishbone = BindEx(cfg, true, "True to allow sacrificing the Wishbone");
		CanSacrificeTornSpirit = BindEx(cfg, true, "True to allow sacrificing a Torn Spirit");
		// The messages are one entry holding a record, whose defaults come from the record's
		// parameters.
		Localization = BindEx(cfg, new Messages(), "Messages shown after a sacrifice");
	}

	/// <summary>
	/// Declared first, matching the first BindEx call.
	/// </summary>
	public override ConfigEntry<bool> Enabled { get; }
	public ConfigEntry<bool> CanSacrificeMegingjord { get; }
	public ConfigEntry<bool> CanSacrificeCryptKey { get; }
	public ConfigEntry<bool> CanSacrificeWishbone { get; }
	public ConfigEntry<bool> CanSacrificeTornSpirit { get; }
	public ConfigEntry<Messages> Localization { get; }

	public sealed record Messages(
		string SacrificedMegingjord = "Megingjord's strength stays with you",
		string SacrificedCryptKey = "Crypt doors open for you",
		string SacrificedWishbone = "The Wishbone's sense stays with you",
		string SacrificedTornSpirit = "The Demister's wisp stays with you");
}
