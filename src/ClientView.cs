using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.MapPins
{
    /// <summary>
    /// The client's side of shared pins. The map is the game's own; this class watches
    /// it and trades with the server.
    ///
    /// A pin the player places is a candidate: a pin picked up in the wild is an outpost
    /// and stays private. A candidate goes to the server with a token and waits;
    /// when the copy comes back, the local pin is rebuilt from the server's position,
    /// icon, name and checked flag where they differ, so every client holds the same pin
    /// with the same id.
    /// </summary>
    internal static class ClientView
    {
        /// <summary>A pin the server has not answered within this long is taken as lost.</summary>
        private const float PendingTimeout = 10f;
        /// <summary>
        /// An unconfirmed edit is sent again after this many seconds. InFlight also keeps the
        /// refresh off the pin for this long after each send.
        /// </summary>
        private const float EditRetrySeconds = 3f;
        /// <summary>
        /// Attempts counts sends. An edit sent at t is re-sent at t+3 and t+6, and is given up at
        /// t+9 (give or take the 0.4 s poll), when the server's copy is rebuilt onto the map.
        /// </summary>
        private const int EditAttempts = 3;
        /// <summary>
        /// Seconds during which a pin this client removed is not added back by Reconcile. The check
        /// is strict: removed at 100, it is forgotten once now passes 105.
        /// </summary>
        private const float RemovedGrace = 5f;
        /// <summary>
        /// Placements beyond this many waiting candidates are ignored, not queued.
        /// </summary>
        private const int MaxCandidates = 32;
        /// <summary>
        /// With a poll every 0.4 s, at most five adds go out per poll. Ready candidates past the
        /// fifth are dropped, not kept for the next poll.
        /// </summary>
        private const int MaxNewPerPoll = 5;

        /// <summary>Off, nothing here runs.</summary>
        internal static bool Enabled;

        /// <summary>False when the game's map code does not look the way this was built for.</summary>
        internal static bool DisplayOk;

        /// <summary>The shared pins the server has told this client about, by id.</summary>
        internal static readonly PinMirror Mirror = new PinMirror();

        /// <summary>id → the pin this client put on its own map for it.</summary>
        private static readonly Dictionary<long, Minimap.PinData> Shown =
            new Dictionary<long, Minimap.PinData>();

        /// <summary>
        /// The Minimap instance that the PinData refs in Shown belong to. When Minimap.instance
        /// stops being this object, Tick clears every ref-holding collection.
        /// </summary>
        private static Minimap _shownOn;

        /// <summary>
        /// Pin is null once the player deleted the pin while waiting. The entry stays so that the
        /// server's answer can still be matched by token.
        /// </summary>
        private sealed class Pending
        {
            public Minimap.PinData Pin;
            /// <summary>
            /// Never 0: _nextToken starts at 1, and OnSync only matches answers with a nonzero
            /// token.
            /// </summary>
            public int Token;
            public float At;
        }

        /// <summary>
        /// Frame is Time.frameCount at placement. ShareCandidates only sends a candidate from a
        /// later frame.
        /// </summary>
        private struct Candidate
        {
            public Minimap.PinData Pin;
            public int Frame;
        }

        /// <summary>What was last pushed onto the pin, so a local change can be seen.</summary>
        private struct Applied
        {
            public string Name;
            public bool Checked;
        }

        /// <summary>id → what the pin was showing the last time the local list was checked to be the same.</summary>
        private static readonly Dictionary<long, Applied> AppliedState =
            new Dictionary<long, Applied>();

        /// <summary>id, for finding which pin the player removed.</summary>
        private static readonly Dictionary<Minimap.PinData, long> ShownIds =
            new Dictionary<Minimap.PinData, long>();

        private static readonly List<Pending> Pendings = new List<Pending>();

        /// <summary>
        /// Pins a player placed, held briefly; each poll sends up to five of them and
        /// drops the rest, so a burst of clicks cannot flood one frame. The position is
        /// taken from the pin data at send time, so the game's own placement adjustment
        /// is the one that counts.
        /// </summary>
        private static readonly List<Candidate> Candidates = new List<Candidate>();

        /// <summary>Tokens whose pin the player deleted before the server answered.</summary>
        private static readonly HashSet<int> Cancelled = new HashSet<int>();

        private sealed class Edit
        {
            public string Name;
            public bool Checked;
            public float At;
            public int Attempts;
        }

        /// <summary>id → an edit the server has not confirmed, so the refresh cannot undo it.</summary>
        private static readonly Dictionary<long, Edit> Edits = new Dictionary<long, Edit>();

        /// <summary>Pins this client removed, so an in-flight sync cannot bring them back.</summary>
        private static readonly Dictionary<long, float> RecentlyRemoved =
            new Dictionary<long, float>();

        /// <summary>The mirror's version the map was last brought in line with.</summary>
        private static int _appliedVersion = -1;

        /// <summary>
        /// Starts at 1 so that 0 stays free for adds that no pending entry waits for, such as
        /// RequestAdd's.
        /// </summary>
        private static int _nextToken = 1;
        private static float _nextPoll;
        private static float _nextLive;
        /// <summary>
        /// The allowed state at the last Reconcile. A change forces a reconcile even when the
        /// mirror's version is unchanged.
        /// </summary>
        private static bool _lastAllowed;

        /// <summary>Set while refreshing, so the removal is not read as the player's.</summary>
        private static bool _applying;

        internal static int ShownCount => Shown.Count;
        internal static int PendingCount => Pendings.Count;

        /// <summary>Forgets everything known about the shared pins.</summary>
        public static void Reset()
        {
            Mirror.Clear();
            Shown.Clear();
            ShownIds.Clear();
            AppliedState.Clear();
            Pendings.Clear();
            Candidates.Clear();
            Cancelled.Clear();
            Edits.Clear();
            RecentlyRemoved.Clear();
            // With _shownOn null, the next Tick treats the current map as new and clears again,
            // which does no harm.
            _shownOn = null;
            _appliedVersion = -1;
        }

        public static void OnSync(SyncMessage message)
        {
            // The mirror is updated before the pin is bound. Reconcile drops Shown entries the
            // mirror lacks, so the order matters.
            Mirror.Apply(message);

            // An answer to one of this client's own pins: that pin becomes the shared one.
            // One pin keeps its token and is always Full; anything else is a bulk answer.
            if (message.Mode == SyncMode.Full && message.Token != 0 &&
                message.Pins.Count == 1 && message.Origin == ZDOMan.GetSessionID())
            {
                ConfirmPending(message.Token, message.Pins[0]);
            }
        }

        /// <summary>
        /// The Shown entry is left here. The next Reconcile takes it off the map because the mirror
        /// no longer has it. Dropping the edit stops retries for a pin that is gone.
        /// </summary>
        public static void OnGone(long id)
        {
            Mirror.Remove(id);
            Edits.Remove(id);
        }

        public static void OnReject(int token, RejectReason reason)
        {
            var pending = Pendings.FirstOrDefault(p => p.Token == token);
            // No pending entry for this token, because it expired or was never this client's: the
            // rejection is ignored.
            if (pending == null) return;
            Pendings.Remove(pending);

            // The player deleted it while the server was still deciding: nothing is left
            // to revert.
            if (Cancelled.Remove(token)) return;

            string why;
            switch (reason)
            {
                case RejectReason.Disabled: why = "Shared pins are off on this server, so this pin stays private."; break;
                case RejectReason.Full: why = "The shared pin list is full, so this pin stays private."; break;
                case RejectReason.RateLimited: why = "Too many pins too fast, so this pin stays private."; break;
                default: why = "The server did not accept this pin, so it stays private."; break;
            }
            // Revert sets m_save back, so the pin is saved with the player's own map again.
            Revert(pending, why);
        }

        /// <summary>The server accepted: the pin is shared, or removed again if it was deleted first.</summary>
        private static void ConfirmPending(int token, SharedPin pin)
        {
            if (Cancelled.Remove(token))
            {
                // The pending entry here is the null-pin one left by OnLocalRemove, so nothing
                // local needs restoring. The mirror already holds the pin, so Reconcile must not
                // add it back.
                Pendings.RemoveAll(p => p.Token == token);
                RecentlyRemoved[pin.Id] = Time.unscaledTime;
                Net.TrySendToServer(Names.RemoveRpc, PinWire.EncodeRemove(
                    new RemoveRequest { Id = pin.Id }));
                return;
            }

            var pending = Pendings.FirstOrDefault(p => p.Token == token);
            if (pending == null) return;
            Pendings.Remove(pending);

            // The player's own PinData becomes the shown copy and keeps m_save false, like the
            // pins AddShown makes. AppliedState is not set yet, so EditedLocally reports no edit
            // until Reconcile records one.
            Shown[pin.Id] = pending.Pin;
            ShownIds[pending.Pin] = pin.Id;
        }

        private static void Revert(Pending pending, string message)
        {
            // Null when the player already deleted the pin: there is nothing to restore.
            if (pending.Pin != null) pending.Pin.m_save = true;

            // A short line in the corner is enough; it does not cover the screen
            // during play.
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, message, 0, null, false);
            Log.Debug("A pin stays private: " + message);
        }

        /// <summary>
        /// The player placed a pin. It is only a candidate: sharing waits for the next
        /// poll, and re-checks everything then, so a pin that was picked up, deleted or
        /// re-saved in that short time is not shared.
        /// </summary>
        public static void QueueCandidate(Minimap.PinData pin)
        {
            if (!Enabled || !DisplayOk || pin == null) return;
            if (Candidates.Count >= MaxCandidates) return;

            // The frame is recorded so the send waits at least one frame for the game to finish
            // placing the pin.
            Candidates.Add(new Candidate { Pin = pin, Frame = Time.frameCount });
        }

        public static void OnLocalRemove(Minimap.PinData pin)
        {
            // _applying is set while this class removes its own pins, so those removals are not
            // sent to the server.
            if (_applying || !Enabled || pin == null) return;

            // A pin not yet sent is simply dropped. One the server is still deciding on
            // is marked cancelled, so the shared copy is removed again when it answers.
            Candidates.RemoveAll(c => ReferenceEquals(c.Pin, pin));

            if (ShownIds.TryGetValue(pin, out long id))
            {
                Shown.Remove(id);
                AppliedState.Remove(id);
                ShownIds.Remove(pin);
                Edits.Remove(id);
                // This keeps Reconcile from re-adding the pin from a mirror that has not yet heard
                // of the removal.
                RecentlyRemoved[id] = Time.unscaledTime;
                Net.TrySendToServer(Names.RemoveRpc, PinWire.EncodeRemove(
                    new RemoveRequest { Id = id }));
                return;
            }

            var pending = Pendings.FirstOrDefault(p => ReferenceEquals(p.Pin, pin));
            if (pending != null)
            {
                Pendings.Remove(pending);
                Cancelled.Add(pending.Token);
                // The new entry keeps the token and the original At, so the answer still matches
                // and expiry is unchanged. The null Pin keeps Revert and the reference checks away
                // from the deleted PinData.
                Pendings.Add(new Pending { Pin = null, Token = pending.Token, At = pending.At });
            }
        }

        /// <summary>
        /// The pin closest to a position: one of the shared pins when it is nearer than
        /// the game's own result.
        /// </summary>
        public static Minimap.PinData Closest(Vector3 pos, float radius, bool mustBeVisible, Minimap.PinData vanilla)
        {
            if (ShownIds.Count == 0) return vanilla;

            Minimap.PinData best = vanilla;
            // The game's result is kept whatever its distance. Only the shared pins are held to
            // the radius.
            float bestDist = vanilla != null ? Horizontal(pos, vanilla.m_pos) : float.MaxValue;

            foreach (var pin in Shown.Values)
            {
                if (mustBeVisible && (pin.m_uiElement == null || !pin.m_uiElement.gameObject.activeInHierarchy)) continue;

                float dist = Horizontal(pos, pin.m_pos);
                // A shared pin must be strictly inside the radius and strictly nearer to win. On a
                // tie, the game's pin stays.
                if (dist >= radius) continue;
                if (best == null || dist < bestDist)
                {
                    best = pin;
                    bestDist = dist;
                }
            }
            return best;
        }

        private static float Horizontal(Vector3 a, Vector3 b)
        {
            // Distance on the ground: height is left out.
            float dx = a.x - b.x, dz = a.z - b.z;
            // Example: a=(0, 50, 0) and b=(3, 0, 4) are 5 apart.
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        // ------------------------------------------------------------------ per-frame work

        /// <summary>Runs once a frame.</summary>
        public static void Tick(float now)
        {
            if (!Enabled || !DisplayOk) return;

            var map = Minimap.instance;
            if (map == null || Player.m_localPlayer == null) return;
            bool allowed = MapPinsControl.PinsActive;

            // A new Minimap (re-login, scene change) starts with no pins; drop the refs
            // that belonged to the old one.
            if (!ReferenceEquals(_shownOn, map))
            {
                Shown.Clear();
                ShownIds.Clear();
                AppliedState.Clear();
                Pendings.Clear();
                Candidates.Clear();
                Cancelled.Clear();
                Edits.Clear();
                // Mirror and RecentlyRemoved are kept: they hold ids, not refs into the old map.
                _shownOn = map;
                _appliedVersion = -1;
            }

            if (now >= _nextPoll)
            {
                // The poll work runs at most every 0.4 s, whatever the frame rate.
                _nextPoll = now + 0.4f;
                if (allowed)
                {
                    ShareCandidates(map);
                    ExpirePending(now);
                    PollEdits(now);
                }
                else
                {
                    // Pins placed while sharing is off stay private. They are not held until it
                    // comes back on.
                    Candidates.Clear();
                }
            }

            // Brings the map in line with the shared list, and keeps our edits. Only when
            // something changed, or once a second.
            Reconcile(map, allowed, now);
        }

        /// <summary>
        /// Pins the player placed are sent from here, a few per tick. A candidate that
        /// was picked up, deleted or re-saved in the short wait since it was made is not
        /// shared, and one made this frame (its position not yet final) waits for the
        /// next tick.
        /// </summary>
        private static void ShareCandidates(Minimap map)
        {
            if (Candidates.Count == 0) return;

            var ready = Candidates.Where(c => c.Frame < Time.frameCount).ToList();
            // Every ready candidate leaves the list here, whether it is sent or not. Those from
            // this frame stay for the next poll.
            Candidates.RemoveAll(c => c.Frame < Time.frameCount);

            int sent = 0;
            foreach (var cand in ready)
            {
                var pin = cand.Pin;
                if (sent >= MaxNewPerPoll) return;

                // Checked at send time, not at placement. A pin with an owner, an unsaved one, one
                // already shared or pending, or one gone from the map is skipped. Turning
                // ShareNewPins off also stops candidates already queued.
                bool shareable = Plugin.Cfg.ShareNewPins.Value
                    && pin != null
                    && pin.m_save
                    && pin.m_ownerID == 0L
                    && !ShownIds.ContainsKey(pin)
                    && !Pendings.Any(p => ReferenceEquals(p.Pin, pin))
                    && PinRules.TypeOk((int)pin.m_type)
                    && PinRules.PositionOk(pin.m_pos.x, pin.m_pos.y, pin.m_pos.z)
                    && map.m_pins.Contains(pin);
                if (!shareable) continue;

                int token = _nextToken++;
                Pendings.Add(new Pending { Pin = pin, Token = token, At = Time.unscaledTime });

                // While the server is deciding, the pin must not be saved with the rest of
                // the player's world: a private copy the server never heard of would come
                // back on the next load, and two copies would then be placed.
                pin.m_save = false;

                var request = new AddRequest
                {
                    Token = token,
                    X = pin.m_pos.x, Y = pin.m_pos.y, Z = pin.m_pos.z,
                    Type = (int)pin.m_type,
                    Name = PinRules.CleanName(pin.m_name),
                };
                // Only successful sends count toward the five. A failed one is reverted straight
                // away.
                if (Net.TrySendToServer(Names.AddRpc, PinWire.EncodeAdd(request))) sent++;
                else
                {
                    var pending = Pendings.FirstOrDefault(p => p.Token == token);
                    if (pending != null)
                    {
                        Pendings.Remove(pending);
                        Revert(pending, "Could not reach the server, so this pin stays private.");
                    }
                }
            }
        }

        /// <summary>A pin the server has not answered in time is one that got lost.</summary>
        private static void ExpirePending(float now)
        {
            // Walks backwards so that RemoveAt does not skip the next entry.
            for (int i = Pendings.Count - 1; i >= 0; i--)
            {
                var pending = Pendings[i];
                // Example: sent at 100, an entry is expired at 110, since the check is at or above
                // 10 s.
                if (now - pending.At < PendingTimeout) continue;

                Pendings.RemoveAt(i);
                // A cancelled pin has nothing left to restore. Only the token is forgotten.
                if (Cancelled.Remove(pending.Token)) continue;
                // The pin is saved privately again.
                if (pending.Pin != null) Revert(pending, "The server did not answer, so this pin stays private.");
            }
        }

        private static readonly List<KeyValuePair<long, Minimap.PinData>> ShownScratch =
            new List<KeyValuePair<long, Minimap.PinData>>();

        /// <summary>
        /// Pushes the player's own edits (rename, tick) out once they have stopped for a
        /// moment, so a whole typed word is one message and not one per letter.
        /// </summary>
        private static void PollEdits(float now)
        {
            // Snapshot first: Rebuild below changes Shown while this walks it.
            ShownScratch.Clear();
            foreach (var kv in Shown) ShownScratch.Add(kv);

            foreach (var kv in ShownScratch)
            {
                long id = kv.Key;
                var shared = Mirror.Get(id);
                if (shared == null) continue;

                var local = kv.Value;
                // The server already holds exactly this, so any stored edit is taken as confirmed.
                if (Matches(local, shared)) { Edits.Remove(id); continue; }
                // Different from what the server holds, and not anything this client
                // applied: the player edited it. Without this the refresh would call
                // every local edit wrong and set the old values back.
                if (!EditedLocally(id, local)) continue;

                // Cleaned the same way as the sent request, so the comparisons below match what
                // the server would store.
                string name = PinRules.CleanName(local.m_name);

                // The edit is already what the server holds, so there is nothing to send
                // and nothing to confirm.
                if (name == shared.Name && local.m_checked == shared.Checked)
                { Edits.Remove(id); continue; }

                // A retry is only the same content still unconfirmed. Any new change sends at once
                // and restarts the count at 1.
                bool retry = Edits.TryGetValue(id, out var pending)
                    && pending.Name == name && pending.Checked == local.m_checked;
                if (retry)
                {
                    if (now - pending.At < EditRetrySeconds) continue;
                    if (pending.Attempts >= EditAttempts)
                    {
                        // No answer after several tries: give up and put the server's
                        // copy back.
                        Edits.Remove(id);
                        Rebuild(Minimap.instance, shared);
                        continue;
                    }
                }

                Edits[id] = new Edit
                {
                    Name = name, Checked = local.m_checked,
                    At = now, Attempts = retry ? pending.Attempts + 1 : 1,
                };
                Net.TrySendToServer(Names.UpdateRpc, PinWire.EncodeUpdate(new UpdateRequest
                {
                    Id = id, Name = name, Checked = local.m_checked,
                }));
            }
            ShownScratch.Clear();
        }

        /// <summary>
        /// An exact ordinal match. A name that only becomes equal after CleanName does not match
        /// here.
        /// </summary>
        private static bool Matches(Minimap.PinData local, SharedPin pin) =>
            local.m_checked == pin.Checked
            && string.Equals(local.m_name, pin.Name, StringComparison.Ordinal);

        /// <summary>True when the pin no longer shows what this client last put on it.</summary>
        private static bool EditedLocally(long id, Minimap.PinData local)
        {
            if (!AppliedState.TryGetValue(id, out var shown)) return false;

            // A name counts as edited only when it differs from what was applied both as typed and
            // once cleaned. The cleaning alone is not an edit.
            return local.m_checked != shown.Checked
                || (!string.Equals(local.m_name, shown.Name, StringComparison.Ordinal)
                    && PinRules.CleanName(local.m_name) != shown.Name);
        }

        /// <summary>Records what was last put on a pin, for the edit check above.</summary>
        private static void SetApplied(SharedPin pin) =>
            AppliedState[pin.Id] = new Applied { Name = pin.Name, Checked = pin.Checked };

        /// <summary>True when the pin already carries this name, as it stands or once cleaned.</summary>
        private static bool SameName(Minimap.PinData local, SharedPin pin) =>
            string.Equals(local.m_name, pin.Name, StringComparison.Ordinal)
            || PinRules.CleanName(local.m_name) == pin.Name;

        /// <summary>
        /// True while this client's own edit is still waiting for the server's answer.
        /// A refresh in that window would put the old text straight back: the
        /// server's copy has not been changed yet.
        /// </summary>
        private static bool InFlight(long id, Minimap.PinData local, float now)
        {
            return Edits.TryGetValue(id, out var pending)
                && now - pending.At < EditRetrySeconds
                && pending.Checked == local.m_checked
                && pending.Name == PinRules.CleanName(local.m_name);
        }

        private static readonly HashSet<Minimap.PinData> LiveScratch =
            new HashSet<Minimap.PinData>();

        private static readonly List<long> IdScratch = new List<long>();

        /// <summary>
        /// Brings the map's pins in line with the shared list. Runs only when the list
        /// or the allowed state has changed, and once a second besides.
        /// </summary>
        private static void Reconcile(Minimap map, bool allowed, float now)
        {
            // Skipped while the version and allowed state are unchanged and less than a second has
            // passed. The once-a-second pass also catches pins the game removed.
            if (_appliedVersion == Mirror.Version && allowed == _lastAllowed && now < _nextLive) return;
            _nextLive = now + 1f;
            _lastAllowed = allowed;
            _appliedVersion = Mirror.Version;

            // Forget pins the map no longer holds.
            LiveScratch.Clear();
            foreach (var live in map.m_pins) LiveScratch.Add(live);

            IdScratch.Clear();
            // A pin the game took off its map without this class seeing it is forgotten here. No
            // removal is sent to the server.
            foreach (var kv in Shown)
                if (!LiveScratch.Contains(kv.Value)) IdScratch.Add(kv.Key);
            foreach (var id in IdScratch)
            {
                ShownIds.Remove(Shown[id]);
                Shown.Remove(id);
                AppliedState.Remove(id);
            }

            // A removed pin is kept off the map for a short grace time, so a sync that
            // was already in flight does not bring it back.
            LiveScratch.Clear();
            IdScratch.Clear();
            foreach (var kv in RecentlyRemoved)
                if (now - kv.Value > RemovedGrace) IdScratch.Add(kv.Key);
            foreach (var id in IdScratch) RecentlyRemoved.Remove(id);

            IdScratch.Clear();
            foreach (var kv in Shown)
                if (!allowed || Mirror.Get(kv.Key) == null) IdScratch.Add(kv.Key);
            foreach (var id in IdScratch) RemoveShown(map, id);
            IdScratch.Clear();

            if (!allowed) return;

            foreach (var pin in Mirror.Values)
            {
                if (Shown.TryGetValue(pin.Id, out var icon))
                {
                    // An exact float comparison: the icon was built from these same server values,
                    // so any difference means the pin moved.
                    bool placed = (int)icon.m_type == pin.Type
                        && icon.m_pos.x == pin.X && icon.m_pos.y == pin.Y && icon.m_pos.z == pin.Z;

                    // The icon shows exactly what the server holds: there is nothing to
                    // put right.
                    if (placed && Matches(icon, pin))
                    { SetApplied(pin); continue; }

                    // Left alone while an edit of the player's is in flight, or while the
                    // pin holds one the server has not heard of: putting the server's word
                    // back would undo what the player just did.
                    if (InFlight(pin.Id, icon, now)) continue;
                    // Only when placed: a moved or retyped pin is rebuilt even over a local edit.
                    if (placed && EditedLocally(pin.Id, icon)) continue;

                    if (!placed || !SameName(icon, pin))
                    {
                        // Moved, changed kind, or renamed beyond this client's own
                        // trimming: rebuilt from the server's value rather than edited,
                        // so the icon is the one another client would draw.
                        Rebuild(map, pin);
                        continue;
                    }

                    // The name already says what the server holds: the change to apply is
                    // the checked flag alone.
                    if (icon.m_checked != pin.Checked)
                    {
                        // The name is not touched. A typed name that cleans to the server's stays
                        // as the player wrote it.
                        icon.m_checked = pin.Checked;
                        map.m_pinUpdateRequired = true;
                        SetApplied(pin);
                    }
                }
                else if (!RecentlyRemoved.ContainsKey(pin.Id))
                {
                    AddShown(map, pin);
                }
            }
        }

        private static void AddShown(Minimap map, SharedPin pin)
        {
            // Added unsaved, so the shared copy does not go into the player's own
            // map data.
            var data = map.AddPin(
                new Vector3(pin.X, pin.Y, pin.Z),
                (Minimap.PinType)pin.Type, pin.Name, false, pin.Checked, 0L,
                default(Splatform.PlatformUserID));

            // Shown, ShownIds and AppliedState must always agree. Every add and removal updates
            // all three.
            Shown[pin.Id] = data;
            ShownIds[data] = pin.Id;
            SetApplied(pin);
        }

        private static void RemoveShown(Minimap map, long id)
        {
            if (!Shown.TryGetValue(id, out var data)) return;

            // The maps are updated before RemovePin, so they are already clear even if RemovePin
            // throws.
            Shown.Remove(id);
            AppliedState.Remove(id);
            ShownIds.Remove(data);

            _applying = true;
            // finally ensures _applying is never left set. If it were, OnLocalRemove would ignore
            // every later removal by the player.
            try { map.RemovePin(data); }
            finally { _applying = false; }
        }

        /// <summary>
        /// Replaces a pin wholesale. The removal runs with _applying set, so it is not
        /// read as the player deleting the pin. RemovePin also takes the pin's own label
        /// down, so rebuilding does not leak.
        /// </summary>
        private static void Rebuild(Minimap map, SharedPin pin)
        {
            // PollEdits passes Minimap.instance, which can be null.
            if (map == null) return;
            RemoveShown(map, pin.Id);
            AddShown(map, pin);
        }
    }
}
