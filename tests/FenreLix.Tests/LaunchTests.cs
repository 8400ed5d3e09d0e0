/*
 * Each test gets its own Launcher: a fresh home, a fresh HKLM and a free loopback port passed to
 * stubs/start.sh. Each test then checks three things: the lines the Silverlight installer and
 * sllauncher print on standard output, the files left on disk, and the message box titles that
 * were answered.
 */
using System.IO;
using Xunit;

namespace FenreLix.Tests
{
    // Jobs 2, 4 and 5, the clean-up under a saved server name, and Silverlight's error path: the launcher
    // started with the stand-ins
    public class LaunchTests
    {
        [Fact]
        public void MissingSilverlightIsInstalledThenTheCallerLaunched()
        {
            Launcher launcher = new Launcher();

            // No titles are given, so no box would be answered; Ended shows the run finished by
            // itself within the 60 second limit.
            string output = launcher.Run(new string[0], launcher.Server, "-u", "alice");

            Assert.True(launcher.Ended);
            Assert.Contains("Silverlight /q /doNotRequireDRMPrompt", output);
            Assert.Contains("/origin:http://" + launcher.Server + "/SELDAREX/SELDAREX_caller/?startlauncher&username=alice /overwrite", output);
            // The HKLM of a new Launcher is empty, and the installer line must come before the
            // emulate line in the captured output.
            Assert.True(output.IndexOf("Silverlight /q") < output.IndexOf("sllauncher /emulate:"));
        }

        [Fact]
        public void OptionsChooseTheSkinPathAndUser()
        {
            Launcher launcher = new Launcher();
            string path = Path.Combine(launcher.Home, "caller");

            // The test expects the xap name to be built from the lower-cased skin and placed under
            // the given path, and that file must exist afterwards.
            string output = launcher.Run(new string[0], launcher.Server, "-u", "bob", "-s", "Blue", "-p", path, "-D");

            Assert.Contains("sllauncher /emulate:" + Path.Combine(path, "seldarex_blue.xap") + " /origin:http://" + launcher.Server + "/SELDAREX/SELDAREX_caller/?startlauncher&username=bob", output);
            Assert.True(File.Exists(Path.Combine(path, "seldarex_blue.xap")));
        }

        [Fact]
        public void SavedServerNameCleansOnlyItsOwnOutOfBrowserApps()
        {
            Launcher launcher = new Launcher();
            string outOfBrowser = Path.Combine(launcher.Home, ".local/share/Microsoft/Silverlight/OutOfBrowser");
            string own = Path.Combine(outOfBrowser, "111." + launcher.Server);
            string other = Path.Combine(outOfBrowser, "222.other");
            Directory.CreateDirectory(own);
            Directory.CreateDirectory(other);
            Directory.CreateDirectory(Path.Combine(launcher.Home, ".config/.Telvirex"));
            File.WriteAllText(Path.Combine(launcher.Home, ".config/.Telvirex/servername.cnf"), launcher.Server);

            // No server is passed, so the name has to come from servername.cnf under the home's
            // .config/.Telvirex. The folder whose name ends in another server must survive.
            string output = launcher.Run(new string[0], "-u", "alice");

            Assert.Contains("sllauncher /emulate:", output);
            Assert.False(Directory.Exists(own));
            Assert.True(Directory.Exists(other));
        }

        [Fact]
        public void InstallAndUninstallTheCaller()
        {
            Launcher launcher = new Launcher();
            string xap = Path.Combine(launcher.Home, ".config/.Telvirex/.Caller/seldarex_caller.xap");
            string origin = "http://" + launcher.Server + "/SELDAREX/SELDAREX_caller/seldarex_caller.xap";

            // The box titled SELDAREX Caller is answered with Return and must be recorded exactly
            // once.
            string output = launcher.Run(new[] { "SELDAREX Caller" }, launcher.Server, "--install");

            Assert.Contains("sllauncher /install:", output);
            Assert.Contains("/origin:" + origin + " /shortcut:desktop+startmenu /overwrite", output);
            Assert.True(File.Exists(xap));
            Assert.Equal(new[] { "SELDAREX Caller" }, launcher.Dialogs);

            output = launcher.Run(new string[0], launcher.Server, "--uninstall");

            Assert.Contains("sllauncher /uninstall /origin:" + origin, output);
            Assert.DoesNotContain("/emulate", output);
        }

        [Fact]
        public void NoSilverlightToDownloadIsReportedAndTheLauncherEnds()
        {
            Launcher launcher = new Launcher();

            // Loopback port 1 is given as the server; the two error titles must appear in this
            // order, and the run must end on its own.
            launcher.Run(new[] { "Error onDownloadSilverlight", "Error" }, "127.0.0.1:1");

            Assert.True(launcher.Ended);
            Assert.Equal(new[] { "Error onDownloadSilverlight", "Error" }, launcher.Dialogs);
        }
    }
}
