using HarmonyLib;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.MapPins
{
    /// <summary>The game's network: the mod's messages, the handshake, and a clean start and end of each session.</summary>
    [HarmonyPatch(typeof(ZNet))]
    [HarmonyPatchCategory(Names.NetworkGroup)]
    internal static class NetworkPatches
    {
        /// <summary>The game makes its network only when a world is started or joined.</summary>
        [HarmonyPostfix, HarmonyPatch(nameof(ZNet.Awake))]
        private static void Started()
        {
            Net.Register();
            Plugin.Synced.Register();
            ClientView.Reset();
        }

        [HarmonyPostfix, HarmonyPatch(nameof(ZNet.OnNewConnection))]
        private static void Linked(ZNetPeer peer) => VersionHandshake.OnNewConnection(peer);

        [HarmonyPostfix, HarmonyPatch(nameof(ZNet.Update))]
        private static void Frame() => VersionHandshake.Update();

        [HarmonyPostfix, HarmonyPatch(nameof(ZNet.OnDestroy))]
        private static void Ended()
        {
            Plugin.Synced.Clear();
            ClientView.Reset();
        }
    }

    /// <summary>The game's map: the player's own pins, their removal, and the pin under the cursor.</summary>
    [HarmonyPatch(typeof(Minimap))]
    [HarmonyPatchCategory(Names.PinsGroup)]
    internal static class MapPatches
    {
        [HarmonyPostfix, HarmonyPatch(nameof(Minimap.OnMapDblClick))]
        private static void Placed(Minimap.PinData __result) => ClientView.QueueCandidate(__result);

        [HarmonyPrefix, HarmonyPatch(nameof(Minimap.RemovePin), typeof(Minimap.PinData))]
        private static void Removing(Minimap.PinData pin) => ClientView.OnLocalRemove(pin);

        [HarmonyPostfix, HarmonyPatch(nameof(Minimap.GetClosestPin))]
        private static void Closest(Vector3 pos, float radius, bool mustBeVisible, ref Minimap.PinData __result) =>
            __result = ClientView.Closest(pos, radius, mustBeVisible, __result);
    }
}
