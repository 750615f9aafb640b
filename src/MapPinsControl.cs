using System;
using System.Collections.Generic;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.MapPins
{
    /// <summary>Console entry points, the ping key and the per-frame work.</summary>
    internal static class MapPinsControl
    {
        /// <summary>
        /// Must match the 300 m stated in the PingKey description.
        /// </summary>
        private const float PingMaxDistance = 300f;

        /// <summary>When the next ping is allowed, so the key cannot be spammed.</summary>
        private static float _nextPing;

        /// <summary>Consecutive failures, and which side has been switched off already.</summary>
        private const int FaultsBeforeOff = 5;
        /// <summary>
        /// These counts go back to 0 after any clean frame, so only failures on frames in a row
        /// reach FaultsBeforeOff.
        /// </summary>
        private static int _viewFaults;
        private static int _pingFaults;
        private static bool _viewOff;
        private static bool _pingOff;
        /// <summary>
        /// Shared by both features: a logged failure of one holds back the other's log line for up
        /// to 30 s.
        /// </summary>
        private static float _nextFault;

        // The layer mask for the ping ray, -1 until the first use.
        private static int _pingMask = -1;

        /// <summary>True when the mod is active and both ends of the link have it.</summary>
        public static bool SessionActive =>
            Plugin.Active && VersionHandshake.SessionActive;

        /// <summary>The linked/synced gate for mutating the pin list (add/edit/remove).</summary>
        public static bool PinsActive => SessionActive && Plugin.Cfg.PinsEnabled.Value;

        /// <summary>The ping key has its own switch: a server that wants no shared pins may still want pings.</summary>
        public static bool PingActive => SessionActive && Plugin.Cfg.PingEnabled.Value;

        /// <summary>
        /// ClientView is off on the server, so the server's own count is given there.
        /// </summary>
        public static int SharedCount => !ClientView.Enabled
            ? ServerState.Count
            : ClientView.Mirror.Count;

        public static int ShownCount => ClientView.ShownCount;

        /// <summary>Local client's known copy; server's own list on a server.</summary>
        public static IReadOnlyList<SharedPin> Snapshot()
        {
            return !ClientView.Enabled
                ? ServerState.Service.Store.Snapshot()
                : ClientView.Mirror.All();
        }

        // ------------------------------------------------------------------ requests out

        /// <summary>Asks the server to add a shared pin.</summary>
        public static bool RequestAdd(Vector3 pos, int type, string name)
        {
            if (!PinsActive || !PinRules.PositionOk(pos.x, pos.y, pos.z) || !PinRules.TypeOk(type))
            {
                return false;
            }

            var request = new AddRequest
            {
                // No pending entry waits for this pin, so no token ties the answer to it.
                Token = 0,
                X = pos.x, Y = pos.y, Z = pos.z, Type = type,
                Name = PinRules.CleanName(name),
            };
            return Net.TrySendToServer(Names.AddRpc, PinWire.EncodeAdd(request));
        }

        public static bool RequestRemove(long id)
        {
            if (!PinsActive) return false;
            // On a client, only ids the mirror knows are sent. With ClientView off, any id is
            // passed on.
            if (ClientView.Enabled && ClientView.Mirror.Get(id) == null) return false;
            return Net.TrySendToServer(Names.RemoveRpc, PinWire.EncodeRemove(new RemoveRequest { Id = id }));
        }

        public static bool RequestUpdate(long id, string name, bool isChecked)
        {
            if (!PinsActive) return false;
            if (ClientView.Enabled && ClientView.Mirror.Get(id) == null) return false;
            return Net.TrySendToServer(Names.UpdateRpc, PinWire.EncodeUpdate(new UpdateRequest
            {
                Id = id, Name = PinRules.CleanName(name), Checked = isChecked,
            }));
        }

        // ------------------------------------------------------------------ ping

        /// <summary>Pings a point. Used by the key.</summary>
        public static bool Ping(Vector3 worldPos)
        {
            if (!PingActive || Player.m_localPlayer == null || Chat.instance == null) return false;
            if (!PinRules.PositionOk(worldPos.x, worldPos.y, worldPos.z)) return false;

            float now = Time.unscaledTime;
            // The cooldown is checked after the position check, so a refused position does not use
            // it up.
            if (now < _nextPing)
            {
                return false;
            }
            // The same bounds as the config entry's range. Example: the default 1 s allows
            // the next ping one second later.
            _nextPing = now + Mathf.Clamp(Plugin.Cfg.PingCooldownSeconds.Value,
                ModConfig.MinPingCooldown, ModConfig.MaxPingCooldown);

            // The game's own ping, which every client understands.
            Chat.instance.SendPing(worldPos);
            return true;
        }

        // ------------------------------------------------------------------ per-frame

        /// <summary>Runs once a frame: the server's side, then the map and the ping key.</summary>
        public static void Tick(float now)
        {
            ServerState.Tick(now);

            // With ClientView off, only the server part runs each frame.
            if (!ClientView.Enabled) return;

            // Each side fails on its own. The game's map code and the game's own ping
            // message can change shape between builds; turning the whole mod off over
            // one of them would be a worse outcome than losing that one thing.
            if (!_viewOff)
            {
                // The count is reset only when the whole tick finishes without throwing.
                try { ClientView.Tick(now); _viewFaults = 0; }
                catch (Exception ex) { _viewOff = Fault("Shared pins on the map", ref _viewFaults, ex); }
            }
            if (!_pingOff)
            {
                try { PingKeyTick(); _pingFaults = 0; }
                catch (Exception ex) { _pingOff = Fault("The ping key", ref _pingFaults, ex); }
            }
        }

        /// <summary>Returns true when the feature has been switched off, only saying so once.</summary>
        private static bool Fault(string what, ref int count, Exception ex)
        {
            count++;
            // On the fifth failure in a row, the feature's off flag is set. Nothing here ever
            // clears it.
            if (count >= FaultsBeforeOff)
            {
                // One line for the whole outage: the next frame would say the same thing.
                Log.Error(what + " failed on " + count + " frames in a row and is now off"
                    + " until the game restarts. The game may have changed. Cause: " + ex);
                return true;
            }
            // A frame that fails every time says something at most every thirty seconds.
            if (Time.unscaledTime < _nextFault) return false;
            _nextFault = Time.unscaledTime + 30f;
            Log.Error(what + " failed this frame: " + ex);
            return false;
        }

        /// <summary>Pings what the camera looks at when the key is pressed.</summary>
        private static void PingKeyTick()
        {
            Player p = Player.m_localPlayer;
            if (p == null || !PingActive) return;
            // TakeInput is false while a menu, the map or the chat box owns the
            // keyboard, so the key cannot fire while typing.
            if (!p.TakeInput() || Hud.IsPieceSelectionVisible()) return;
            // GetKeyDown fires once per press, not while the key is held.
            if (!ZInput.GetKeyDown(Plugin.Cfg.PingKey.Value, false)) return;
            if (GameCamera.instance == null) return;

            // Every solid layer, but not the player's own.
            if (_pingMask < 0)
            {
                _pingMask = LayerMask.GetMask(
                    "Default", "static_solid", "Default_small", "piece",
                    "piece_nonsolid", "terrain", "vehicle");
            }

            Transform cam = GameCamera.instance.transform;
            // A ray that hits nothing within 300 m sends no ping and uses no cooldown.
            if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, PingMaxDistance, _pingMask))
            {
                return;
            }
            if (Ping(hit.point)) Log.Debug("Pinged " + hit.point);
        }

        /// <summary>A synced value changed: on the server, apply the Pins.Enabled state.</summary>
        public static void OnConfigChanged()
        {
            try
            {
                var zn = ZNet.instance;
                // Only the server acts on the change. Clients get the value through the synced
                // entry.
                if (Plugin.Active && zn != null && zn.IsServer())
                {
                    ServerState.OnPinsEnabledChanged();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Could not apply a Pins.Enabled change: " + ex);
            }
        }
    }
}
