using System.IO;
using BepInEx;

namespace PeldeBex.MapPins
{
    /// <summary>
    /// The server's part: the shared list of the world that runs, kept in a file named for that
    /// world beside the config. On a client it holds an empty list that is never saved.
    /// </summary>
    internal static class ServerState
    {
        public static PinService Service = new PinService(new PinStore(null));

        /// <summary>The world whose list is loaded; null when this is no server.</summary>
        private static string _world;
        private static bool _pinsEnabled;

        public static int Count => Service.Store.Count;

        /// <summary>Loads the list when a world starts, and saves it on the frame after a change.</summary>
        public static void Tick(float now)
        {
            var zn = ZNet.instance;
            string world = zn != null && zn.IsServer() ? zn.GetWorldName() : null;
            if (world != _world)
            {
                _world = world;
                Service = new PinService(new PinStore(world == null ? null
                    : Path.Combine(Paths.ConfigPath, Plugin.Mod.Name + "." + world + ".pins")));
                _pinsEnabled = Plugin.Cfg.PinsEnabled.Value;
                // A listen host's own map gets the list like a joining player's.
                if (world != null) SendList(ZRoutedRpc.Everybody);
            }
            if (Service.Store.Dirty) Service.Store.Save();
        }

        /// <summary>A player's handshake is done, or the list came back on: the whole list goes out.</summary>
        public static void SendList(long target) => Service.SendList(target);

        public static void OnPinsEnabledChanged()
        {
            bool enabled = Plugin.Cfg.PinsEnabled.Value;
            if (enabled && !_pinsEnabled) SendList(ZRoutedRpc.Everybody);
            _pinsEnabled = enabled;
        }
    }
}
