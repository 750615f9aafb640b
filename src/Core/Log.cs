/*
 * Sends the plug-in's messages to the BepInEx log source handed to Init, which must run first:
 * until then every call is silently dropped, and Debug writes only while the bound switch is on.
 */
using BepInEx.Configuration;
using BepInEx.Logging;

namespace PeldeBex.Core
{
    /// <summary>The plug-in's lines in the BepInEx log.</summary>
    internal static class Log
    {
        private static ManualLogSource _source;
        private static ConfigEntry<bool> _debug;

        public static void Init(ManualLogSource source, ConfigEntry<bool> debug)
        {
            _source = source;
            _debug = debug;
        }

        public static void Info(string message) => _source?.LogInfo(message);

        public static void Error(string message) => _source?.LogError(message);

        /// <summary>Written only with General.DebugLogging on.</summary>
        public static void Debug(string message)
        {
            if (_debug != null && _debug.Value) _source?.LogDebug(message);
        }
    }
}
