/*
 * Binds the mod's settings. The constructor registers four per-player entries in the local BepInEx
 * config file and four server-owned ones through SyncedConfig, and the fields hold the returned
 * entries for the rest of the mod to read. The cooldown bounds are constants so that the config
 * range and the clamp in the ping code can use the same values.
 */
using BepInEx.Configuration;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.MapPins
{
    /// <summary>Server-owned values live in <see cref="SyncedConfig"/>.</summary>
    internal sealed class ModConfig
    {
        /// <summary>
        /// The config entry's range, and the bounds MapPinsControl.Ping clamps to.
        /// </summary>
        public const float MinPingCooldown = 0f;
        public const float MaxPingCooldown = 60f;

        public ConfigEntry<bool> Enabled;
        public ConfigEntry<bool> DebugLogging;
        public ConfigEntry<bool> ShareNewPins;
        public ConfigEntry<KeyCode> PingKey;

        /// <summary>
        /// Server-owned values, bound through the synced config rather than the local file.
        /// </summary>
        public SyncedEntry<bool> PinsEnabled;
        public SyncedEntry<int> MaxPins;
        public SyncedEntry<bool> PingEnabled;
        public SyncedEntry<float> PingCooldownSeconds;

        public ModConfig(ConfigFile file, SyncedConfig synced)
        {
            Enabled = file.Bind("General", "Enabled", true,
                "Master switch. When false the mod applies no patches and registers no network "
                + "messages. Needs a restart. A server with the mod on refuses a player who has it off.");
            DebugLogging = file.Bind("General", "DebugLogging", false,
                "Write detailed lines to the BepInEx log. For finding problems; leave off in play.");

            // ClientView checks this when it sends queued candidates, not when they are queued, so
            // turning it off also keeps a pin that is still waiting private.
            ShareNewPins = file.Bind("Pins", "ShareNewPins", true,
                "Pins you place on the map from now on are shared with every player. Turn off to keep your new pins private. Pins you already had stay private either way.");

            PingKey = file.Bind("Keys", "PingKey", KeyCode.Semicolon,
                "Press to ping the spot you are looking at, up to 300 m away. Everyone sees the game's own map ping there. Works only when you can move: not with a menu, the map, the chat box, or the inventory open.");

            PinsEnabled = synced.Bind("Pins", "Enabled", true,
                "Shared pins on or off for everyone. Off hides the shared pins from every map and keeps new pins private; the server keeps the list, and it comes back when this is turned on again.");
            // The range of 1 to 5000 is passed to the synced binding, and the default is 500.
            MaxPins = synced.Bind("Pins", "MaxPins", 500,
                "The most shared pins one world keeps. When the list is full, a new pin stays private to the player who placed it.",
                new AcceptableValueRange<int>(1, 5000));

            PingEnabled = synced.Bind("Ping", "Enabled", true,
                "The ping key works for everyone.");
            // Example: the default of 1 second allows one ping per second. A value of 0 sets the
            // next allowed ping to the current time, so no wait is added.
            PingCooldownSeconds = synced.Bind("Ping", "CooldownSeconds", 1f,
                "Seconds a player waits between two pings.",
                new AcceptableValueRange<float>(MinPingCooldown, MaxPingCooldown));
        }
    }
}
