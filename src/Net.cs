/*
 * Binds the mod's six messages to the game's routed RPC and wraps sending them. Requests to add,
 * update and remove are handled only on the server, by ServerState.Service. The sync, gone and
 * reject replies are handled only while ClientView is enabled. Both registering and sending pass
 * names through Plugin.Mod.RpcName, so a message reaches a handler only when both ends derive the
 * same full name.
 */
namespace PeldeBex.MapPins
{
    /// <summary>The mod's messages on the game's routed RPC, under the names in Names.</summary>
    internal static class Net
    {
        /// <summary>Called when the game's network starts. Each end handles only its own messages.</summary>
        public static void Register()
        {
            var rpc = ZRoutedRpc.instance;
            rpc.Register<ZPackage>(Name(Names.AddRpc), (sender, pkg) =>
            {
                if (ZNet.instance.IsServer()) ServerState.Service.OnAdd(sender, PinWire.DecodeAdd(pkg));
            });
            rpc.Register<ZPackage>(Name(Names.UpdateRpc), (sender, pkg) =>
            {
                if (ZNet.instance.IsServer()) ServerState.Service.OnUpdate(sender, PinWire.DecodeUpdate(pkg));
            });
            rpc.Register<ZPackage>(Name(Names.RemoveRpc), (sender, pkg) =>
            {
                if (ZNet.instance.IsServer()) ServerState.Service.OnRemove(PinWire.DecodeRemove(pkg));
            });
            rpc.Register<ZPackage>(Name(Names.SyncRpc), (sender, pkg) =>
            {
                if (ClientView.Enabled) ClientView.OnSync(PinWire.DecodeSync(pkg));
            });
            rpc.Register<ZPackage>(Name(Names.GoneRpc), (sender, pkg) =>
            {
                if (ClientView.Enabled) ClientView.OnGone(PinWire.DecodeGone(pkg));
            });
            rpc.Register<ZPackage>(Name(Names.RejectRpc), (sender, pkg) =>
            {
                var reject = PinWire.DecodeReject(pkg);
                if (ClientView.Enabled) ClientView.OnReject(reject.Token, reject.Reason);
            });
        }

        /// <summary>False when there is no link to a server.</summary>
        public static bool TrySendToServer(string bareName, ZPackage payload)
        {
            // A missing routed RPC and a server peer id of 0 both end in false, with nothing sent.
            long server = ZRoutedRpc.instance?.GetServerPeerID() ?? 0L;
            if (server == 0L) return false;
            Send(server, bareName, payload);
            return true;
        }

        /// <summary>
        /// When the routed RPC is gone, as after the network shuts down, the call does nothing and
        /// raises no error.
        /// </summary>
        public static void Send(long target, string bareName, ZPackage payload) =>
            ZRoutedRpc.instance?.InvokeRoutedRPC(target, Name(bareName), payload);

        private static string Name(string bare) => Plugin.Mod.RpcName(bare);
    }
}
