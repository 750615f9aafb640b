using System.Collections.Generic;
using PeldeBex.Core;

namespace PeldeBex.MapPins
{
    /// <summary>
    /// The network message names and Harmony ids. They must be identical on both ends:
    /// a name that differs between two builds is a silent no-op.
    /// </summary>
    internal static class Names
    {
        /// <summary>
        /// Bare names are combined with the mod's info through ModInfo.RpcName. Any change must
        /// reach both ends at once.
        /// </summary>
        public const string AddRpc = "PinAdd";
        public const string UpdateRpc = "PinUpdate";
        public const string RemoveRpc = "PinRemove";
        public const string SyncRpc = "PinSync";
        public const string GoneRpc = "PinGone";
        public const string RejectRpc = "PinReject";

        public const string NetworkGroup = "Network";
        public const string PinsGroup = "Pins";

        /// <summary>
        /// Every message name and Harmony id goes through here. A constant added above without a
        /// line here is left out of this list.
        /// </summary>
        public static IEnumerable<string> All(ModInfo mod)
        {
            yield return mod.RpcName(AddRpc);
            yield return mod.RpcName(UpdateRpc);
            yield return mod.RpcName(RemoveRpc);
            yield return mod.RpcName(SyncRpc);
            yield return mod.RpcName(GoneRpc);
            yield return mod.RpcName(RejectRpc);
            yield return mod.HarmonyId(NetworkGroup);
            yield return mod.HarmonyId(PinsGroup);
        }
    }
}
