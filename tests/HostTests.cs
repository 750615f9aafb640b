/*
 * Runs end-to-end checks by starting separate host example processes through Peer, typing console
 * commands into them and waiting for the output lines each step should print. Each test picks a
 * free port first and starts the host or server before the clients that join it on that port,
 * since each Peer constructor blocks until its process prints ready. Expect consumes output in
 * order and drops every line before its match, so the order of Expect calls in a test also checks
 * the order in which lines arrive. Settings come as config text written into each peer's own fresh
 * folder.
 */
using Xunit;

namespace PeldeBex.MapPins.Tests
{
    /// <summary>The jobs, each through host example processes: the plug-in as the host loads it.</summary>
    public class HostTests
    {
        [Fact]
        public void PlacedPinIsSharedThenEditedAndRemovedFromAnotherMap()
        {
            // The host and the client get the same port, so the client connects to this host.
            int port = Peer.FreePort();
            using var alice = new Peer("host", port, Peer.Folder(), "Alice");
            using var bob = new Peer("client", port, Peer.Folder(), "Bob");
            // Bob's line is awaited before Alice acts, so the later expectations on Bob are about
            // a session that is already up.
            bob.Expect("shared pins are on");
            alice.Type("place 10 20 Icon1 Camp");
            bob.Expect("[Map] added 'Camp' Icon1 at (10.0, 0.0, 20.0)");
            // The two commands are typed at once, and their output is read in the order typed: the
            // first Expect matches the pins output and the second the mappins list output.
            alice.Type("pins", "mappins list");
            alice.Expect("'Camp' Icon1 at (10.0, 0.0, 20.0) shared");
            alice.Expect("#1 'Camp'");

            // Bob's copy is not saved with his map: only ClientView.Closest lets the map find it.
            bob.Type("rename 10 20 Base", "tick 10 20");
            // Bob's rename and tick show up on Alice's map as an added pin with the new name.
            alice.Expect("[Map] added 'Base'");
            alice.Type("mappins list");
            // The list shows the icon as its number, type 1 for Icon1, and checked comes from
            // Bob's tick.
            alice.Expect("#1 'Base' type 1 at (10.0, 0.0, 20.0) checked");
            bob.Type("remove 10 20");
            alice.Expect("[Map] removed 'Base'");
        }

        [Fact]
        public void RefusedPinStaysPrivateWithALineInTheCorner()
        {
            // MaxPins 0 is below the setting's range, so it counts as 1.
            using var alice = new Peer("host", Peer.FreePort(), Peer.Folder("[Pins]\nMaxPins = 0\n"), "Alice");
            // With room for only one shared pin, the first place fills the list and the second is
            // expected to be refused, leaving Two private while One is shared.
            alice.Type("place 1 1 Icon0 One", "wait 1", "place 2 2 Icon0 Two");
            alice.Expect("[Message TopLeft] The shared pin list is full, so this pin stays private.");
            alice.Type("pins");
            alice.Expect("'One' Icon0 at (1.0, 0.0, 1.0) shared");
            alice.Expect("'Two' Icon0 at (2.0, 0.0, 2.0) private");
        }

        [Fact]
        public void DedicatedServerKeepsEachWorldsListAndSendsItOnJoin()
        {
            int port = Peer.FreePort();
            string dir = Peer.Folder();
            // Both server runs use the same folder and the world name Meadow, so the list left by
            // Bob's add is expected back when Carl joins the second run.
            using (var server = new Peer("server", port, dir, "S", "Meadow"))
            using (var bob = new Peer("client", port, Peer.Folder(), "Bob"))
            {
                bob.Expect("shared pins are on");
                bob.Type("mappins add 5 5 0 Cairn");
                bob.Expect("[Map] added 'Cairn'");
                server.Type("mappins list");
                server.Expect("#1 'Cairn' type 0 at (5.0, 0.0, 5.0)");
            }
            using (var server = new Peer("server", port, dir, "S", "Meadow"))
            using (var carl = new Peer("client", port, Peer.Folder(), "Carl"))
            {
                carl.Expect("[Map] added 'Cairn'");
                // Id 9 never existed, so the update is expected to fail, and its reply must come
                // before the removal's map line or the second Expect would not find it.
                carl.Type("mappins remove 1", "mappins update 9 true X");
                carl.Expect("update: not sent, no shared pin has that id");
                carl.Expect("[Map] removed 'Cairn'");
            }
            // A server on the same folder but with world Heath starts with no shared pins, which
            // shows the list is kept per world.
            using (var other = new Peer("server", port, dir, "S", "Heath"))
            {
                other.Type("mappins list");
                other.Expect("SharedCount 0");
            }
        }

        [Fact]
        public void PingKeyReachesOtherPlayersWithinRangeCooldownAndInputGate()
        {
            int port = Peer.FreePort();
            using var alice = new Peer("host", port, Peer.Folder(), "Alice");
            using var bob = new Peer("client", port, Peer.Folder(), "Bob");
            bob.Expect("shared pins are on");
            // Each press tests one gate: the second comes 0.1 s after the first, inside the
            // cooldown; the one at (400, 0) is expected to be out of range; the one at (50, 50)
            // comes while the menu is open; only the first and last should reach Alice.
            bob.Type("aim 100 100", "press Semicolon", "wait 0.1", "press Semicolon", "wait 1.2",
                "aim 400 0", "press Semicolon", "wait 0.1", "menu", "aim 50 50", "press Semicolon", "wait 0.1",
                "menu", "aim 60 60", "press Semicolon");
            alice.Expect("[Ping] Bob at (100.0, 0.0, 100.0)");
            // Expect returns the lines before its match, so finding no [Ping] in them proves none
            // of the three middle presses got through.
            Assert.DoesNotContain("[Ping]", alice.Expect("[Ping] Bob at (60.0, 0.0, 60.0)"));
        }

        [Fact]
        public void ServerSettingsOverrideThePlayersAndApplyLive()
        {
            int port = Peer.FreePort();
            using var server = new Peer("server", port, Peer.Folder("[Ping]\nEnabled = false\nCooldownSeconds = 30\n"), "S");
            using var bob = new Peer("client", port, Peer.Folder("[Ping]\nEnabled = true\n"), "Bob");
            bob.Expect("shared pins are on");
            // Bob's own Ping.Enabled true is expected to lose to the server's false.
            bob.Type("wait 0.5", "mappins list", "mappins ping 1 1");
            bob.Expect("PingActive False");
            bob.Expect("ping: not sent, Ping.Enabled is off on the server");

            server.Type("set Ping.Enabled true");
            // After the live change, the ping a second later is sent, while the one 1.5 s after
            // that falls inside the server's 30-second cooldown.
            bob.Type("wait 1", "mappins ping 1 1", "wait 1.5", "mappins ping 2 2");
            bob.Expect("ping: sent");
            bob.Expect("ping: not sent, no player here, the spot is outside the world, or the cooldown runs");

            bob.Type("mappins add 7 7 0 Mark");
            bob.Expect("[Map] added 'Mark'");
            // Turning Pins.Enabled off on the running server is expected to take the shared pin
            // off Bob's map, and turning it back on to restore it.
            server.Type("set Pins.Enabled false");
            bob.Expect("[Map] removed 'Mark'");
            server.Type("set Pins.Enabled true");
            bob.Expect("[Map] added 'Mark'");
        }

        [Fact]
        public void PlayerWithTheModOffIsRefusedAndAServerWithoutItKeepsFeaturesOff()
        {
            int port = Peer.FreePort(), bare = Peer.FreePort();
            const string off = "[General]\nEnabled = false\n";
            using var server = new Peer("server", port, Peer.Folder(), "S");
            // Stray runs with General.Enabled false and sends no handshake, so the server is
            // expected to refuse it and it ends disconnected.
            using var stray = new Peer("client", port, Peer.Folder(off), "Stray");
            stray.Type("mappins list");
            stray.Expect("[Host] unknown");
            server.Expect("Refused Stray: sent no handshake");
            stray.Expect("[Host] disconnected");

            // The server on the second port has the mod off, so Bob, whose mod is on, is expected
            // to report no session and not send his add.
            using var modless = new Peer("server", bare, Peer.Folder(off), "M");
            using var bob = new Peer("client", bare, Peer.Folder(), "Bob");
            bob.Type("wait 1", "mappins list", "mappins add 1 1 0 X");
            bob.Expect("SessionActive False");
            bob.Expect("add: not sent, no session with the mod on both ends");
        }
    }
}
