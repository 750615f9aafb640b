/*
 * Handles the mappins console command. It picks the MapPinsControl method from the second word,
 * parses the rest by position, and prints whether the request was sent, with a likely cause when
 * it was not. The cause comes from the session and feature flags first, and only then from the
 * command's own reason. A missing or unreadable argument ends in the usage line.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace PeldeBex.MapPins
{
    /// <summary>The "mappins" console command: a word for each of MapPinsControl's entry points.</summary>
    internal static class PinsCommand
    {
        public const string Usage =
            "mappins list | add <x> <z> <type> <name> | remove <id> | update <id> <checked> <name> | ping <x> <z>";

        public static void Run(Terminal.ConsoleEventArgs args)
        {
            var a = args.Args;
            var t = args.Context;
            try
            {
                // Args[0] is the command itself; a bare mappins or an unknown word leaves the
                // switch and prints the usage line.
                switch (a.Length > 1 ? a[1] : "")
                {
                    case "list":
                        t.AddString($"SessionActive {MapPinsControl.SessionActive}, PinsActive {MapPinsControl.PinsActive}, "
                            + $"PingActive {MapPinsControl.PingActive}, SharedCount {MapPinsControl.SharedCount}, "
                            + $"ShownCount {MapPinsControl.ShownCount}");
                        foreach (var pin in MapPinsControl.Snapshot())
                            t.AddString($"#{pin.Id} '{pin.Name}' type {pin.Type} at {new Vector3(pin.X, pin.Y, pin.Z)}"
                                + (pin.Checked ? " checked" : ""));
                        return;
                    case "add":
                        // Example: 'mappins add 10.5 -3 2 Old Mine' sends position (10.5, 0, -3),
                        // type 2 and the name 'Old Mine', rejoined from every word after the type.
                        Say(t, "add", MapPinsControl.RequestAdd(At(a), int.Parse(a[4]), string.Join(" ", a.Skip(5))),
                            PinsWhy("the position or type is not a player's pin, or there is no link to the server"));
                        return;
                    case "remove":
                        Say(t, "remove", MapPinsControl.RequestRemove(long.Parse(a[2])), PinsWhy(UnknownId));
                        return;
                    case "update":
                        // Order is id, checked, name: 'mappins update 7 true Camp' asks to set pin
                        // 7 checked and named 'Camp'. bool.Parse accepts true or false in any
                        // letter case.
                        Say(t, "update", MapPinsControl.RequestUpdate(long.Parse(a[2]), string.Join(" ", a.Skip(4)), bool.Parse(a[3])),
                            PinsWhy(UnknownId));
                        return;
                    case "ping":
                        Say(t, "ping", MapPinsControl.Ping(At(a)), !MapPinsControl.SessionActive ? NoSession
                            : !MapPinsControl.PingActive ? "Ping.Enabled is off on the server"
                            : "no player here, the spot is outside the world, or the cooldown runs");
                        return;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException)
            {
                // A word with a missing or unreadable value falls through to the usage line.
            }
            t.AddString(Usage);
        }

        private const string NoSession = "no session with the mod on both ends";
        private const string UnknownId = "no shared pin has that id, or there is no link to the server";

        private static string PinsWhy(string otherwise) =>
            !MapPinsControl.SessionActive ? NoSession
            : !MapPinsControl.PinsActive ? "Pins.Enabled is off on the server"
            : otherwise;

        private static void Say(Terminal t, string word, bool done, string whyNot) =>
            t.AddString(done ? word + ": sent" : word + ": not sent, " + whyNot);

        /// <summary>
        /// Y is always 0. X and z parse with the invariant culture, so the decimal mark is a dot
        /// whatever the system locale.
        /// </summary>
        private static Vector3 At(string[] a) => new Vector3(
            float.Parse(a[2], CultureInfo.InvariantCulture), 0f, float.Parse(a[3], CultureInfo.InvariantCulture));
    }
}
