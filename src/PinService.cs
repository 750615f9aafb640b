/*
 * Serves the players' pin requests on the server. OnAdd runs Check first. A refused add gets a
 * reject sent only to its sender, carrying the request's token. An accepted add is stored and
 * broadcast. OnUpdate and OnRemove change the PinStore and broadcast, but an unknown id or a
 * disabled feature is dropped with no reply. SendList gives one peer the whole store.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PeldeBex.MapPins
{
    /// <summary>The server's answers to the players' requests: the checks, the ids and the syncs.</summary>
    internal sealed class PinService
    {
        /// <summary>One player may add this many pins in any RateWindow seconds.</summary>
        private const int AddsPerWindow = 20;
        /// <summary>
        /// Times come from Time.unscaledTime, so the window counts real seconds even while game
        /// time is scaled or paused.
        /// </summary>
        private const float RateWindow = 10f;

        public readonly PinStore Store;

        /// <summary>Session id → when that player's recent adds came in.</summary>
        private readonly Dictionary<long, Queue<float>> _recentAdds = new Dictionary<long, Queue<float>>();

        public PinService(PinStore store)
        {
            Store = store;
        }

        public void OnAdd(long sender, AddRequest request)
        {
            var refusal = Check(sender, request);
            if (refusal != null)
            {
                Net.Send(sender, Names.RejectRpc, PinWire.EncodeReject(request.Token, refusal.Value));
                return;
            }
            var pin = Store.Add(request.X, request.Y, request.Z, request.Type, PinRules.CleanName(request.Name));
            SendPin(pin, request.Token, sender);
        }

        public void OnUpdate(long sender, UpdateRequest request)
        {
            var pin = Store.Get(request.Id);
            if (!Plugin.Cfg.PinsEnabled.Value || pin == null) return;
            pin.Name = PinRules.CleanName(request.Name);
            pin.Checked = request.Checked;
            Store.Changed();
            // An update answers no add, so it broadcasts token 0 with the sender as origin.
            SendPin(pin, 0, sender);
        }

        public void OnRemove(RemoveRequest request)
        {
            if (!Plugin.Cfg.PinsEnabled.Value || !Store.Remove(request.Id)) return;
            Net.Send(ZRoutedRpc.Everybody, Names.GoneRpc, PinWire.EncodeGone(request.Id));
        }

        /// <summary>The whole list, replacing what the target held.</summary>
        public void SendList(long target) =>
            Net.Send(target, Names.SyncRpc, PinWire.EncodeSync(new SyncMessage
            {
                Mode = SyncMode.Replace, Pins = Store.Snapshot(),
            }));

        private RejectReason? Check(long sender, AddRequest request)
        {
            if (!Plugin.Cfg.PinsEnabled.Value) return RejectReason.Disabled;
            // Order matters: a disabled feature or a full store refuses before RateOk, which
            // records the add, so those refusals use no slot. An invalid position or type is
            // checked after RateOk and does use one.
            if (Store.Count >= Plugin.Cfg.MaxPins.Value) return RejectReason.Full;
            if (!RateOk(sender)) return RejectReason.RateLimited;
            if (!PinRules.PositionOk(request.X, request.Y, request.Z) || !PinRules.TypeOk(request.Type))
                return RejectReason.Invalid;
            return null;
        }

        private bool RateOk(long sender)
        {
            // Each sender's queue is created on first use, and nothing here ever removes it.
            if (!_recentAdds.TryGetValue(sender, out var times)) _recentAdds[sender] = times = new Queue<float>();
            float now = Time.unscaledTime;
            while (times.Count > 0 && now - times.Peek() >= RateWindow) times.Dequeue();
            // Example: after 20 adds at 0, 0.5, … 9.5 seconds, one at 9.9 is refused and not
            // recorded. One at 10.0 first drops the entry from 0 (10 − 0 ≥ 10), leaving 19, so it
            // passes.
            if (times.Count >= AddsPerWindow) return false;
            times.Enqueue(now);
            return true;
        }

        /// <summary>One pin to everyone, with the token and session id of the request it answers.</summary>
        private void SendPin(SharedPin pin, int token, long origin) =>
            Net.Send(ZRoutedRpc.Everybody, Names.SyncRpc, PinWire.EncodeSync(new SyncMessage
            {
                Mode = SyncMode.Full, Token = token, Origin = origin, Pins = { pin },
            }));
    }
}
