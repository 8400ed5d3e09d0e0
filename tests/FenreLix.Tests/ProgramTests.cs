/*
 * Program's private static methods are called by name through ProgramAccess, and its static fields
 * are set or read, so each test first puts the fields it relies on into a known state. Modal
 * dialogs are answered from another thread through ProgramAccess.Answer. Folders are redirected
 * with XDG variables that each test clears again in finally. lnkinfo is run as a separate process
 * to read back the shell links written.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using NDesk.Options;
using Xunit;

namespace FenreLix.Tests
{
    // Jobs 1, 3, 6, 7, 8, 9 and 11, through Program's own methods
    public class ProgramTests
    {
        /// <summary>
        /// Each call gives a new, empty folder named with a fresh GUID, so tests do not see each
        /// other's files.
        /// </summary>
        private static string newFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "fenrelix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void HelpListsEveryOption()
        {
            // getParameters is run with no arguments first, so that _optionSet holds the parsed
            // options before it is read.
            ProgramAccess.Call("getParameters", new object[] { new string[0] });

            string options = ((OptionSet)ProgramAccess.Get("_optionSet")).GetOptionDescriptions();

            foreach (string option in new[] { "-u, --username=VALUE", "-p, --path=VALUE", "-c, --usecurrentpath", "-d, --delay=VALUE",
                "-N, --nodownloadcaller", "-D, --dontshowsplashscreen", "-s, --skin=VALUE", "-w, --windowsstartup", "-h, -?, --help",
                "-o, --dontcreateshortcut", "--killplugin", "--notkillplugin", "--deleteplugin", "--install", "--uninstall" })
            {
                Assert.Contains(option, options);
            }
            Assert.Contains("Install SELDAREX Caller", options);
        }

        [Fact]
        public void ServerNameIsAskedSavedAndReadOnTheNextRun()
        {
            string config = newFolder();
            string cnf = Path.Combine(config, ".Telvirex", "servername.cnf");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            try
            {
                // With _servername empty, the test expects checkServerName to open the dialog.
                // Answer is started before the call because the modal dialog blocks the calling
                // thread until it closes.
                ProgramAccess.Set("_servername", "");
                ProgramAccess.Answer<ServerInfoForm>(form =>
                {
                    Assert.Equal("SELDAREX server name", form.Controls["label1"].Text);
                    // A host with a port is typed and the box is ticked; saveServerName then
                    // writes it to .Telvirex/servername.cnf under XDG_CONFIG_HOME.
                    form.Controls["textBox1"].Text = "127.0.0.1:8080";
                    ((CheckBox)form.Controls["checkBox1"]).Checked = true;
                    ((Button)form.Controls["buttonOK"]).PerformClick();
                });
                ProgramAccess.Call("checkServerName");
                Assert.Equal("127.0.0.1:8080", ProgramAccess.Get("_servername"));

                ProgramAccess.Call("saveServerName");
                Assert.Equal("127.0.0.1:8080", File.ReadAllText(cnf));

                // The next run reads it without asking: a dialog would be cancelled
                ProgramAccess.Set("_servername", "");
                // _serverInfo is cleared along with _servername, so the name can only come from
                // the saved file.
                ProgramAccess.Set("_serverInfo", null);
                ProgramAccess.Answer<ServerInfoForm>(form => ((Button)form.Controls["buttonCancel"]).PerformClick());
                ProgramAccess.Call("checkServerName");
                Assert.Equal("127.0.0.1:8080", ProgramAccess.Get("_servername"));

                // Cancel, with nothing saved, leaves no name: Main shows the help
                File.Delete(cnf);
                ProgramAccess.Set("_servername", "");
                ProgramAccess.Answer<ServerInfoForm>(form => ((Button)form.Controls["buttonCancel"]).PerformClick());
                ProgramAccess.Call("checkServerName");
                Assert.Equal("", ProgramAccess.Get("_servername"));
                Assert.Null(ProgramAccess.Get("_serverInfo"));
            }
            finally
            {
                // Reset even when an assertion fails, so that later tests do not see the answer
                // given here.
                ProgramAccess.Set("_serverInfo", null);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            }
        }

        [Fact]
        public void WindowsStartupIsAddedWithWAndRemovedWithout()
        {
            string run = @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            // The Run key is created first, so it exists in the registry before
            // configureWindowsStartup writes or deletes its value.
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run").Close();

            // The test expects _runCommand to be stored unchanged as the value named SELDAREX
            // Launcher.
            ProgramAccess.Set("_runCommand", "fenrelix.exe -w srv");
            ProgramAccess.Call("getParameters", new object[] { new[] { "-w", "srv" } });
            ProgramAccess.Call("configureWindowsStartup");
            Assert.Equal("fenrelix.exe -w srv", Registry.GetValue(run, "SELDAREX Launcher", null));

            // Clearing the flag, without parsing the arguments again, must be enough for the value
            // to be removed.
            ProgramAccess.Set("_windowsStartup", false);
            ProgramAccess.Call("configureWindowsStartup");
            Assert.Null(Registry.GetValue(run, "SELDAREX Launcher", null));
        }

        [Fact]
        public void DesktopShortcutIsMadeUnlessOIsGiven()
        {
            string desktop = newFolder();
            string lnk = Path.Combine(desktop, "SELDAREX Caller.lnk");
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
            try
            {
                // Both flags are set by hand; the shortcut must point at this process's main
                // module, with the arguments joined by a space.
                ProgramAccess.Set("_isServerNameFromUri", true);
                ProgramAccess.Set("_createShortCutOnDesktop", true);
                ProgramAccess.Call("createShortCutOnDesktop", new object[] { new[] { "-u", "alice" } });

                string info = lnkinfo(lnk);
                Assert.Contains("Local path\t\t\t: " + Process.GetCurrentProcess().MainModule.FileName, info);
                Assert.Contains("Command line arguments\t\t: -u alice", info);
                Assert.Contains("Description\t\t\t: SELDAREX Caller", info);

                File.Delete(lnk);
                ProgramAccess.Set("_isServerNameFromUri", true);
                // This time -o goes through getParameters, and no .lnk may be written.
                ProgramAccess.Call("getParameters", new object[] { new[] { "-o" } });
                ProgramAccess.Call("createShortCutOnDesktop", new object[] { new[] { "-o" } });
                Assert.False(File.Exists(lnk));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", null);
            }
        }

        [Fact]
        public void ShortcutToAShareHoldsTheNetworkPathAndTheGivenStrings()
        {
            string lnk = Path.Combine(newFolder(), "share.lnk");

            // In Shortcut, the leading two backslashes make \\server\share the network link name
            // and tools\fenrelix.exe the common path suffix. lnkinfo joins the two back into the
            // network path checked below.
            Shortcut.Create(lnk, @"\\server\share\tools\fenrelix.exe", "-u alice", @"C:\work", "SELDAREX Caller", "Ctrl+Alt+F", @"C:\seldarex.ico");

            string info = lnkinfo(lnk);
            Assert.Contains("Network path\t\t\t: \\\\server\\share\\tools\\fenrelix.exe", info);
            Assert.Contains("Working directory\t\t: C:\\work", info);
            Assert.Contains("Icon location\t\t\t: C:\\seldarex.ico", info);
            Assert.Contains("Command line arguments\t\t: -u alice", info);
            byte[] header = File.ReadAllBytes(lnk);
            // The hotkey is the short at 0x40, after the size, the 16-byte CLSID, the flags, the
            // attributes, 24 bytes of times, the file size, the icon index and the show command.
            // Ctrl+Alt+F gives 0x200 | 0x400 for the modifiers and Keys.F, 0x46, in the low byte:
            // 0x0646.
            Assert.Equal(0x0646, BitConverter.ToInt16(header, 0x40));
        }

        private static string lnkinfo(string lnk)
        {
            ProcessStartInfo psi = new ProcessStartInfo("lnkinfo", "\"" + lnk + "\"");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // If lnkinfo cannot read the link, its non-zero exit code fails the test here.
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }

        [Fact]
        public void PluginProcessesAreEndedAndDeletePluginRemovesTheFolder()
        {
            string sleep = Path.Combine(newFolder(), "SELDAREX_AddOn");
            // A copy of sleep named SELDAREX_AddOn runs for 60 seconds, so it is still alive when
            // killAndRemovePlugin is expected to end it.
            File.Copy("/bin/sleep", sleep);
            Process.Start("chmod", "+x \"" + sleep + "\"").WaitForExit();
            string plugin = Path.Combine(Path.GetTempPath(), "SELDAREX_AddOn");
            Directory.CreateDirectory(Path.Combine(plugin, "bin"));
            File.WriteAllText(Path.Combine(plugin, "bin", "addon.dll"), "");

            using (Process addOn = Process.Start(sleep, "60"))
            {
                ProgramAccess.Call("getParameters", new object[] { new[] { "--deleteplugin" } });
                ProgramAccess.Call("killAndRemovePlugin");

                Assert.True(addOn.WaitForExit(5000));
                Assert.False(Directory.Exists(plugin));
            }
        }

        [Fact]
        public void StaleOutOfBrowserFoldersKeysAndCacheLinesAreCleaned()
        {
            string home = newFolder();
            string server = "fenrelix-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string outOfBrowser = Path.Combine(home, "data/Microsoft/Silverlight/OutOfBrowser");
            string index = Path.Combine(home, "LocalLow/Microsoft/Silverlight/OutOfBrowser/index");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
            try
            {
                // Three folders cover three cases: metadata with the StartLauncher URL, no
                // metadata at all, and metadata with the plain server URL. Only the last one is
                // expected to survive, together with its Uninstall key and its line in the index.
                string launcher = Path.Combine(outOfBrowser, "111." + server);
                string noMetadata = Path.Combine(outOfBrowser, "222." + server);
                string installed = Path.Combine(outOfBrowser, "333." + server);
                foreach (string folder in new[] { launcher, noMetadata, installed, index })
                {
                    Directory.CreateDirectory(folder);
                }
                // Metadata and index are written as UTF-16. The launcher URL is spelled
                // StartLauncher in the metadata and startlauncher in the index, and both are
                // expected to count.
                File.WriteAllText(Path.Combine(launcher, "metadata"), "OriginalSourceUri=http://" + server + "/?StartLauncher", Encoding.Unicode);
                File.WriteAllText(Path.Combine(installed, "metadata"), "OriginalSourceUri=http://" + server + "/", Encoding.Unicode);
                Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\111." + server).Close();
                Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\333." + server).Close();
                File.WriteAllText(Path.Combine(index, server), "111." + server + "\thttp://" + server + "/?startlauncher\r\n333." + server + "\thttp://" + server + "/\r\n", Encoding.Unicode);

                // The server name is random per run, so only entries made by this test match it.
                ProgramAccess.Set("_servername", server);
                ProgramAccess.Call("cleanProgramsRegistry");
                ProgramAccess.Call("cleanServerInformationLocalCache");

                Assert.False(Directory.Exists(launcher));
                Assert.False(Directory.Exists(noMetadata));
                Assert.True(Directory.Exists(installed));
                Assert.Null(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\111." + server));
                Assert.NotNull(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\333." + server));
                Assert.Equal("333." + server + "\thttp://" + server + "/\r\n", File.ReadAllText(Path.Combine(index, server), Encoding.Unicode));
            }
            finally
            {
                // The argument false means no exception is raised if the key is already gone.
                Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\333." + server, false);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            }
        }

        [Fact]
        public void UnreachableServerIsReportedInTheUserLanguage()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            // The caller URL points at loopback port 1; the message must start in the UI culture's
            // language and name the URL.
            ProgramAccess.Set("_urlCaller", "http://127.0.0.1:1/SELDAREX/SELDAREX_caller/seldarex_caller.xap");
            try
            {
                // Only the UI culture is switched, and the finally block restores it.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                WebException ex = Assert.Throws<WebException>(() => ProgramAccess.Call("currentVersionChanged"));
                Assert.StartsWith("Unable to reach the server.", ex.Message);
                Assert.Contains("http://127.0.0.1:1/SELDAREX/SELDAREX_caller/seldarex_caller.xap not found", ex.Message);

                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
                ex = Assert.Throws<WebException>(() => ProgramAccess.Call("currentVersionChanged"));
                Assert.StartsWith("Impossible de joindre le serveur.", ex.Message);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
            }
        }
    }
}
