using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PeldeBex.Core
{
    /// <summary>
    /// Both ends must run the same build of the mod. When a link opens, the client sends the
    /// version and the message names; the server answers a match and drops a player who sends
    /// anything else, or nothing in time.
    /// </summary>
    internal static class VersionHandshake
    {
        private const float AnswerSeconds = 10f;

        private static string _rpcName;
        private static string _expected;
        private static bool _serverAnswered;

        /// <summary>Links the server is waiting on, with when it gives up.</summary>
        private static readonly Dictionary<ZNetPeer, float> Waiting = new Dictionary<ZNetPeer, float>();

        /// <summary>On the server: a player's handshake is done. Carries the player's session id.</summary>
        public static event Action<long> PeerValidated;

        /// <summary>
        /// True on the server and in a single-player world; on a client only once the server
        /// answered, and false again when the link is gone.
        /// </summary>
        public static bool SessionActive
        {
            get
            {
                var zn = ZNet.instance;
                return zn != null && (zn.IsServer() || _serverAnswered);
            }
        }

        public static void Init(ModInfo mod, IEnumerable<string> names)
        {
            _rpcName = mod.RpcName("Handshake");
            _expected = mod.Version + ";" + string.Join(",", names);
        }

        public static void OnNewConnection(ZNetPeer peer)
        {
            peer.m_rpc.Register<ZPackage>(_rpcName, OnHandshake);
            if (ZNet.instance.IsServer())
            {
                Waiting[peer] = Time.unscaledTime + AnswerSeconds;
                return;
            }
            _serverAnswered = false;
            peer.m_rpc.Invoke(_rpcName, Pack());
        }

        /// <summary>Runs every frame: drops the links that never answered.</summary>
        public static void Update()
        {
            if (Waiting.Count == 0) return;
            foreach (var peer in Waiting.Where(kv => Time.unscaledTime >= kv.Value).Select(kv => kv.Key).ToList())
            {
                Waiting.Remove(peer);
                Refuse(peer, "sent no handshake in " + AnswerSeconds + " s: the mod is missing or off there");
            }
        }

        private static void OnHandshake(ZRpc rpc, ZPackage pkg)
        {
            string theirs = pkg.ReadString();
            if (!ZNet.instance.IsServer())
            {
                _serverAnswered = theirs == _expected;
                Log.Info(_serverAnswered ? "The server runs this mod: shared pins are on." : "The server runs another build of this mod.");
                return;
            }

            var peer = ZNet.instance.GetPeer(rpc);
            if (peer == null || !Waiting.Remove(peer)) return;
            if (theirs != _expected)
            {
                Refuse(peer, "runs another build of the mod (" + theirs.Split(';')[0] + ")");
                return;
            }
            rpc.Invoke(_rpcName, Pack());
            Log.Debug("Handshake done with " + peer.m_playerName);
            PeerValidated?.Invoke(peer.m_uid);
        }

        private static ZPackage Pack()
        {
            var pkg = new ZPackage();
            pkg.Write(_expected);
            return pkg;
        }

        private static void Refuse(ZNetPeer peer, string why)
        {
            Log.Info("Refused " + peer.m_playerName + ": " + why + ".");
            ZNet.instance.Disconnect(peer);
        }
    }
}
