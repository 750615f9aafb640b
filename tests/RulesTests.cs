/*
 * Sets up one static environment for every test here: the static constructor builds a config in a
 * fresh folder, the synced settings on top of it, ZNet, Minimap and a local Player, and runs a
 * first frame. Time moves only through Frame, which bumps the frame count and a shared clock and
 * runs ClientView.Tick, so timeouts and resends happen without real waiting. Capture swaps in a
 * handler that records the packages sent on a message, and the tests decode them with PinWire.
 * Because File, the clock and ClientView are shared, tests that change settings set them back
 * before they end.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using PeldeBex.Core;
using UnityEngine;
using Xunit;

namespace PeldeBex.MapPins.Tests
{
    /// <summary>The rules the jobs rest on, in this process: a listen host with no link.</summary>
    public class RulesTests
    {
        private static readonly ConfigFile File;
        /// <summary>
        /// The clock starts at 100 and only grows; Frame adds to it and copies it into
        /// Time.unscaledTime.
        /// </summary>
        private static float _now = 100f;

        static RulesTests()
        {
            Paths.ConfigPath = Peer.Folder();
            File = new ConfigFile(Path.Combine(Paths.ConfigPath, "rules.cfg"));
            Plugin.Synced = new SyncedConfig(File, Plugin.Mod);
            Plugin.Cfg = new ModConfig(File, Plugin.Synced);
            Plugin.Active = ClientView.Enabled = ClientView.DisplayOk = true;
            new ZNet(true, false, "World", "Me").Awake();
            Minimap.instance = new Minimap();
            Player.m_localPlayer = new Player();
            Frame(1f);
        }

        /// <summary>
        /// Runs before every test, since xUnit makes a new instance of the class for each one.
        /// </summary>
        public RulesTests() => Net.Register();

        private static void Frame(float seconds)
        {
            Time.frameCount++;
            Time.unscaledTime = _now += seconds;
            // Tick gets the same time the clock now shows.
            ClientView.Tick(_now);
        }

        /// <summary>Takes the place of a message's handler, and keeps what arrives.</summary>
        private static List<ZPackage> Capture(string bareName)
        {
            var got = new List<ZPackage>();
            // The handler is registered under the mod's full name for the bare name, so whatever
            // is sent on that message lands in the list.
            ZRoutedRpc.instance.Register<ZPackage>(Plugin.Mod.RpcName(bareName), (sender, pkg) => got.Add(pkg));
            return got;
        }

        [Fact]
        public void ServerRefusesAddsByItsChecksInOrder()
        {
            var rejects = Capture(Names.RejectRpc);
            // Decodes the reason of the latest reject that was captured.
            RejectReason Last() => PinWire.DecodeReject(rejects.Last()).Reason;
            long me = ZDOMan.GetSessionID();
            var service = new PinService(new PinStore(null));

            // A NaN position is refused as Invalid.
            service.OnAdd(me, new AddRequest { X = float.NaN });
            Assert.Equal(RejectReason.Invalid, Last());
            // Nineteen adds at X 0 to 18 pass; the twentieth at the same moment is rate limited,
            // making two rejects (NaN and rate) and 19 stored pins.
            for (int i = 0; i < 19; i++) service.OnAdd(me, new AddRequest { X = i });
            service.OnAdd(me, new AddRequest());
            Assert.Equal((2, 19), (rejects.Count, service.Store.Count));
            Assert.Equal(RejectReason.RateLimited, Last());
            // The clock is moved ten seconds directly, without a Frame, and the same add now
            // passes, making 20.
            Time.unscaledTime += 10f;
            service.OnAdd(me, new AddRequest());
            Assert.Equal(20, service.Store.Count);

            // With MaxPins 20 and 20 stored, the next add is Full; with Pins off as well it is
            // Disabled, so the Disabled check comes before the Full one.
            File["Pins", "MaxPins"].SetSerializedValue("20");
            service.OnAdd(me, new AddRequest());
            Assert.Equal(RejectReason.Full, Last());
            File["Pins", "Enabled"].SetSerializedValue("false");
            service.OnAdd(me, new AddRequest());
            Assert.Equal(RejectReason.Disabled, Last());
            // The settings are put back because File is shared by every test in this class.
            File["Pins", "Enabled"].SetSerializedValue("true");
            File["Pins", "MaxPins"].SetSerializedValue("500");
        }

        [Fact]
        public void PinRulesKeepPinsInTheWorldWithThePlayersIconsAndPlainNames()
        {
            Assert.True(PinRules.PositionOk(10000f, 50f, 0f));
            Assert.False(PinRules.PositionOk(8000f, 0f, 8000f));
            Assert.False(PinRules.PositionOk(0f, float.PositiveInfinity, 0f));
            // Icon4 is accepted as a pin type and Death is not.
            Assert.True(PinRules.TypeOk((int)Minimap.PinType.Icon4));
            Assert.False(PinRules.TypeOk((int)Minimap.PinType.Death));
            // CleanName trims the ends, drops the newline inside, and cuts 99 characters down to
            // MaxNameLength.
            Assert.Equal("Camp", PinRules.CleanName("  Ca\nmp\t "));
            Assert.Equal(PinRules.MaxNameLength, PinRules.CleanName(new string('x', 99)).Length);
        }

        [Fact]
        public void WireReadsWhatItWroteAndTheMirrorUpsertsOrReplaces()
        {
            // Copy rebuilds a package from its bytes so each decode reads a fresh buffer from its
            // start, as a receiver would.
            ZPackage Copy(ZPackage pkg) => new ZPackage(pkg.GetArray());
            var pin = new SharedPin { Id = 7, X = 1.5f, Y = 2f, Z = -3f, Type = 6, Name = "Ore", Checked = true };
            var sync = PinWire.DecodeSync(Copy(PinWire.EncodeSync(new SyncMessage
            {
                Mode = SyncMode.Full, Token = 4, Origin = 99, Pins = { pin },
            })));
            Assert.Equal((SyncMode.Full, 4, 99L), (sync.Mode, sync.Token, sync.Origin));
            Assert.Equivalent(pin, sync.Pins.Single());
            var add = new AddRequest { Token = 3, X = 1f, Y = 2f, Z = 3f, Type = 1, Name = "A" };
            Assert.Equivalent(add, PinWire.DecodeAdd(Copy(PinWire.EncodeAdd(add))));
            var update = new UpdateRequest { Id = 5, Name = "B", Checked = true };
            Assert.Equivalent(update, PinWire.DecodeUpdate(Copy(PinWire.EncodeUpdate(update))));
            Assert.Equal(5, PinWire.DecodeRemove(Copy(PinWire.EncodeRemove(new RemoveRequest { Id = 5 }))).Id);
            Assert.Equal((8, RejectReason.Full), PinWire.DecodeReject(Copy(PinWire.EncodeReject(8, RejectReason.Full))));

            var mirror = new PinMirror();
            // A second Full sync adds to what is there, leaving ids 7 and 8, while Replace drops
            // both, keeps only 9 and raises Version.
            mirror.Apply(sync);
            mirror.Apply(new SyncMessage { Mode = SyncMode.Full, Pins = { new SharedPin { Id = 8 } } });
            int version = mirror.Version;
            Assert.Equal(new[] { 7L, 8L }, mirror.All().Select(p => p.Id));
            mirror.Apply(new SyncMessage { Mode = SyncMode.Replace, Pins = { new SharedPin { Id = 9 } } });
            Assert.Equal(new[] { 9L }, mirror.All().Select(p => p.Id));
            Assert.True(mirror.Version > version);
        }

        [Fact]
        public void UnansweredOrRejectedPinGoesBackToPrivate()
        {
            var adds = Capture(Names.AddRpc);
            var lost = Minimap.instance.OnMapDblClick(new Vector3(1f, 0f, 1f), Minimap.PinType.Icon0, "Lost");
            var refused = Minimap.instance.OnMapDblClick(new Vector3(2f, 0f, 2f), Minimap.PinType.Icon0, "Refused");
            ClientView.QueueCandidate(lost);
            ClientView.QueueCandidate(refused);
            // Half a second is enough for both adds to go out, and while they are unanswered
            // neither pin is saved with the map.
            Frame(0.5f);
            Assert.Equal(2, adds.Count);
            Assert.False(lost.m_save || refused.m_save);

            // Only the second add's token is rejected, which makes Refused a saved private pin at
            // once; Lost, never answered, goes private after ten more seconds.
            ClientView.OnReject(PinWire.DecodeAdd(adds[1]).Token, RejectReason.Full);
            Assert.True(refused.m_save);
            Assert.False(lost.m_save);
            Frame(10f);
            Assert.True(lost.m_save);
        }

        [Fact]
        public void UnconfirmedEditIsSentThreeTimesThenTheServersCopyComesBack()
        {
            var updates = Capture(Names.UpdateRpc);
            var at = new Vector3(50f, 0f, 50f);
            // A Replace sync puts the server's copy of pin 50 on the map, and Closest then finds
            // it so it can be renamed locally to New.
            ClientView.OnSync(new SyncMessage
            {
                Mode = SyncMode.Replace, Pins = { new SharedPin { Id = 50, X = 50f, Z = 50f, Name = "Old" } },
            });
            Frame(0.5f);
            ClientView.Closest(at, 1f, true, null).m_name = "New";
            // Four frames of 3.1 s make 12.4 s; only three updates go out, and afterwards the
            // local name is back to Old.
            for (int i = 0; i < 4; i++) Frame(3.1f);
            Assert.Equal(3, updates.Count);
            Assert.Equal("Old", ClientView.Closest(at, 1f, true, null).m_name);
        }
    }
}
