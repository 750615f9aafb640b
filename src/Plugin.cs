using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.MapPins
{
    /// <summary>The start: BepInEx makes this, calls Awake once, then Update every frame.</summary>
    [BepInPlugin(Guid, ModName, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "peldebex.mappins";
        public const string ModName = "MapPins";
        public const string Version = "1.0.0";

        internal static readonly ModInfo Mod = new ModInfo(Guid, ModName, Version);

        /// <summary>General.Enabled at start. Off, nothing is patched or registered.</summary>
        internal static bool Active;
        internal static ModConfig Cfg;
        internal static SyncedConfig Synced;

        private void Awake()
        {
            Synced = new SyncedConfig(Config, Mod);
            Cfg = new ModConfig(Config, Synced);
            Log.Init(Logger, Cfg.DebugLogging);
            Active = Cfg.Enabled.Value;
            if (!Active)
            {
                Log.Info("General.Enabled is false: no patches, no network messages.");
                return;
            }

            // A dedicated server runs without graphics, and has no map of its own.
            ClientView.Enabled = !Application.isBatchMode;
            VersionHandshake.Init(Mod, Names.All(Mod));
            VersionHandshake.PeerValidated += Synced.SendTo;
            VersionHandshake.PeerValidated += ServerState.SendList;
            Synced.Changed += MapPinsControl.OnConfigChanged;

            new Harmony(Mod.HarmonyId(Names.NetworkGroup)).PatchCategory(typeof(Plugin).Assembly, Names.NetworkGroup);
            // The map patches fail on their own: without them only the shared pins on the map are lost.
            var pins = new Harmony(Mod.HarmonyId(Names.PinsGroup));
            try
            {
                pins.PatchCategory(typeof(Plugin).Assembly, Names.PinsGroup);
                ClientView.DisplayOk = true;
            }
            catch (Exception ex)
            {
                pins.UnpatchAll(pins.Id);
                Log.Error("The map patches did not apply, so shared pins stay off the map: " + ex);
            }

            new Terminal.ConsoleCommand("mappins", PinsCommand.Usage, PinsCommand.Run);
        }

        private void Update()
        {
            if (Active) MapPinsControl.Tick(Time.unscaledTime);
        }
    }
}
