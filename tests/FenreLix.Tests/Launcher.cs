/*
 * Each Launcher makes a temp home and picks a free loopback port by binding to port 0 and stopping
 * the listener at once. Run starts stubs/start.sh with HOME, TMPDIR, MONO_REGISTRY_PATH and PORT
 * pointed at these, and reads its output on a second thread. It then polls every 300 ms, for up to
 * 60 seconds, for windows whose title exactly matches one of the given titles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace FenreLix.Tests
{
    // Runs the README's start command, stubs/start.sh, as a user would, in a home and an HKLM of its
    // own, and answers with Return each message box whose title it is given (xdotool), noting the
    // titles in the order they came (Mono may show one box as several windows of the same title).
    class Launcher
    {
        public readonly string Home = Path.Combine(Path.GetTempPath(), "fenrelix-" + Guid.NewGuid().ToString("N"));
        public readonly string Server;
        public readonly List<string> Dialogs = new List<string>();
        public bool Ended;

        public Launcher()
        {
            Directory.CreateDirectory(Home);
            // The listener is stopped before any run, so the port is only known to be free at this
            // moment.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Server = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
        }

        public string Run(string[] dialogs, params string[] args)
        {
            // Five levels up from the test binaries' folder is taken as the repository root that
            // holds stubs/start.sh.
            string repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(repo, "stubs/start.sh"), string.Join(" ", args));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.EnvironmentVariables["HOME"] = Home;
            psi.EnvironmentVariables["TMPDIR"] = Home;
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Home, "hklm");
            psi.EnvironmentVariables["PORT"] = Server.Split(':')[1];

            using (Process p = Process.Start(psi))
            {
                string output = null;
                // Output is drained on its own thread, so the child cannot block on a full pipe
                // while the loop below polls for windows.
                Thread reader = new Thread(() => output = p.StandardOutput.ReadToEnd());
                reader.Start();

                HashSet<string> answered = new HashSet<string>();
                DateTime end = DateTime.Now.AddSeconds(60);
                while (!p.WaitForExit(300) && DateTime.Now < end)
                {
                    foreach (string title in dialogs)
                    {
                        foreach (string window in xdotool("search --name \"^" + title + "$\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            // A window id counts once, and a title equal to the last recorded one
                            // is not added again. Several windows of one box therefore give one
                            // entry, while the same title after a different one is recorded again.
                            // Return is still sent to every matching window on each poll.
                            if (answered.Add(window) && (Dialogs.Count == 0 || Dialogs[Dialogs.Count - 1] != title))
                            {
                                Dialogs.Add(title);
                            }
                            xdotool("key --window " + window + " Return");
                        }
                    }
                }

                Ended = p.HasExited;
                if (!Ended)
                {
                    // A run still going after 60 seconds is killed by name before the reader
                    // thread is joined.
                    Process.Start("pkill", "-KILL -f fenrelix.exe").WaitForExit();
                }
                reader.Join();
                return output;
            }
        }

        private static string xdotool(string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("xdotool", args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }
    }
}
