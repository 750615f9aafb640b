/*
 * Starts one host example process with dotnet, passing mode, port, folder, player name and world
 * on the command line, then drives it by writing commands to its standard input and reading its
 * standard output. Output lines are gathered by a callback into a blocking queue that Expect
 * drains in order, so each line can be matched at most once. FreePort and Folder prepare a port
 * and a fresh temp folder before a Peer is built, and Dispose asks the process to quit, killing it
 * if it lingers.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit.Sdk;

namespace PeldeBex.MapPins.Tests
{
    /// <summary>One host example process: a peer, driven by typed lines.</summary>
    internal sealed class Peer : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// A null line, which the output callback gets when the stream closes, is stored as
        /// [exited].
        /// </summary>
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

        public Peer(string mode, int port, string dir, string name, string world = "World")
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            // Host.dll is taken from the test's own output folder.
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), mode, "--port", port.ToString(),
                "--dir", dir, "--name", name, "--world", world })
                start.ArgumentList.Add(arg);
            _process = Process.Start(start);
            _process.OutputDataReceived += (s, e) => _lines.Add(e.Data ?? "[exited]");
            _process.BeginOutputReadLine();
            // The constructor blocks until the process prints ready, up to Expect's default 20
            // seconds, so callers can type right away.
            Expect("ready");
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick any free loopback port; the listener is stopped before
            // returning so the host process can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string Folder(string cfg = null)
        {
            // A new guid for each call keeps every peer's folder apart.
            string dir = Path.Combine(Path.GetTempPath(), "mappins-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "config"));
            if (cfg != null) File.WriteAllText(Path.Combine(dir, "config", "peldebex.mappins.cfg"), cfg);
            return dir;
        }

        public void Type(params string[] lines)
        {
            foreach (var line in lines) _process.StandardInput.WriteLine(line);
        }

        /// <summary>Waits for a line holding the text; returns what came before it.</summary>
        public string Expect(string text, int seconds = 20)
        {
            var before = new StringBuilder();
            var until = DateTime.UtcNow.AddSeconds(seconds);
            // Each wait is what is left of the deadline, clamped at zero, so the whole call never
            // waits longer than the given seconds: with 20 s given and 5 s spent, the next line
            // gets at most 15 s.
            while (_lines.TryTake(out var line, TimeSpan.FromTicks(Math.Max(0, (until - DateTime.UtcNow).Ticks))))
            {
                if (line.Contains(text)) return before.ToString();
                before.AppendLine(line);
            }
            // On timeout the message shows every line read during this call.
            throw new XunitException($"No '{text}' after:\n{before}");
        }

        public void Dispose()
        {
            // Writing quit can throw IOException once the process has ended, and that is ignored.
            try { Type("quit"); } catch (IOException) { }
            // The process gets 5000 ms to end on its own before it is killed.
            if (!_process.WaitForExit(5000)) _process.Kill();
        }
    }
}
