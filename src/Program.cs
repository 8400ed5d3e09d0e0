/*
 * Launches a Silverlight out-of-browser client application from a server given on the command
 * line, taken from the network path the launcher runs from, read from a saved file or entered in a
 * dialog. Main runs fixed steps in order: it records the command line, resolves the server name,
 * manages the desktop shortcut and Windows startup entry, clears stale Silverlight out-of-browser
 * entries and closes add-on processes. It then builds the server URLs and makes sure Silverlight 5
 * or later is present, installing it if needed. Finally it installs, uninstalls or downloads the
 * .xap package and runs it through sllauncher.exe. The steps share their state through static
 * fields. Each download runs on a worker thread while the main thread waits on one AutoResetEvent.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;
using System.Globalization;
using System.Drawing;

using NDesk.Options;
using System.Threading;
using FenreLix.Properties;

namespace FenreLix
{
    /// <summary>
    /// Everything lives in static fields, so the order of the calls in Main matters: later steps
    /// read values that earlier steps set.
    /// </summary>
    static class Program
    {
        #region Solution infos

        //Change Info de la solution
        public static string SolutionName = "SELDAREX";
        /// <summary>
        /// Used as the tooltip text of the desktop shortcut, and as one of the names that counts as
        /// an existing shortcut.
        /// </summary>
        public static string ApplicationName = "SELDAREX Caller";
        public static string ShortcutName = "SELDAREX Caller.lnk";
        public static string ApplicationIcon = "FenreLix.seldarex_boule.ico";
        public static string BgColor = "#FF38393B";

        /// <summary>
        /// Template with [-HTTP-] and [-SERVER-] placeholders; Main replaces them, and
        /// checkToStartCaller adds a query string before the value is passed to sllauncher as the
        /// origin.
        /// </summary>
        private static string _urlOrigin = @"[-HTTP-]://[-SERVER-]/SELDAREX/SELDAREX_caller/";
        /// <summary>
        /// Address of the .xap package; [-FILENAME-] is replaced by _filename, which a skin option
        /// may have changed first.
        /// </summary>
        private static string _urlCaller = @"[-HTTP-]://[-SERVER-]/SELDAREX/SELDAREX_caller/[-FILENAME-]";
        /// <summary>
        /// Package file name, both on the server and in _installPath; with a skin option Main
        /// rebuilds it as "seldarex_&lt;skin&gt;.xap".
        /// </summary>
        private static string _filename = "seldarex_caller.xap";

        #endregion

        #region Options infos
        // Options infos
        private static string _option_usage = "Usage: fenrelix.exe <seldarex_server_name>";
        private static string _option_username = "SELDAREX Caller connect with the username";
        private static string _option_installPath = "Path of seldarex_caller.xap";
        private static string _option_delay = "SELDAREX Launcher wait n seconds";
        private static string _option_autorizeDownloadCaller = "No download seldarex_caller.xap";
        private static string _option_usecurrentpath = "Use current path of SELDAREX Launcher";
        private static string _option_install = "Install SELDAREX Caller";
        private static string _option_uninstall = "Uninstall SELDAREX Caller";
        private static string _option_showSplashScreen = "Do not show the splash screen";
        private static string _option_help = "Show this message";
        private static string _option_skin = "Choose the skin";
        private static string _option_windowsStartup = "Run on Windows Startup";
        private static string _option_dontCreateShortcut = "Don't create Desktop shortcut";
        private static string _option_killPlugin = "Kill all softphone processes";
        private static string _option_dontkillPlugin = "Do not Kill all softphone processes";
        private static string _option_deletePlugin = "Delete %temp%\\SELDAREX_AddOn folder";

        /// <summary>
        /// Shared by the caller download and the Silverlight download: the main thread waits on it
        /// and a completion handler sets it. Because it resets automatically, each wait uses up
        /// exactly one signal, so only one download may be waiting at a time.
        /// </summary>
        private static AutoResetEvent _locker_download = new AutoResetEvent(false);

        #endregion

        #region Program
        /// <summary>
        /// Filled, in order of increasing priority, from the executable's network host, then the
        /// first positional argument; checkServerName falls back to the saved file or the dialog
        /// only when it is still empty.
        /// </summary>
        private static string _servername = string.Empty;
        private static bool _autorizeDownloadCaller = true;
        /// <summary>
        /// Defaults to %AppData%\.Telvirex\.Caller; the -p and -c options replace it.
        /// </summary>
        private static string _installPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @".Telvirex\.Caller");

        private static bool _proceedInstall = false;
        private static bool _proceedUninstall = false;

        /// <summary>
        /// Milliseconds to wait before launching; -1 means the option was not given. Both -1 and 0
        /// mean no wait, because only positive values are checked.
        /// </summary>
        private static int _delay = -1;

        private static string _username = string.Empty;

        private static bool _isShowSplashScreen = true;
        private static bool _showHelp = false;

        private static OptionSet _optionSet;
        
        private static string _skinname = string.Empty;

        private static bool _windowsStartup = false;
        private static bool _createShortCutOnDesktop = true;

        /// <summary>
        /// Full command line of this run, built by createPathFile and used as the value of the
        /// Windows startup entry.
        /// </summary>
        private static string _runCommand;

        private static LoadingForm _splashscreen = new LoadingForm();

        /// <summary>
        /// Non-null only when the server name came from ServerInfoForm; saveServerName uses it to
        /// decide whether anything is stored.
        /// </summary>
        private static ServerInfo _serverInfo;

        /// <summary>
        /// Set when the executable runs from a network host; only then is a desktop shortcut
        /// created.
        /// </summary>
        private static bool _isServerNameFromUri = false;

        /// <summary>
        /// Defaults to true, so add-on processes are killed unless --notkillplugin is passed.
        /// </summary>
        private static bool _killPlugin = true;
        private static bool _deletePlugin = false;
        #endregion

        /// <summary>
        /// Point d'entrée principal de l'application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Any failure in the steps below ends in one message box instead of an unhandled
            // exception.
            try
            {
                // Creates the folder before cleanProgramsRegistry lists subfolders in it.
                checkSilverlightFolder();
                // Must run before configureWindowsStartup, which writes _runCommand into the
                // registry.
                createPathFile(args);

                // Runs before getParameters so that a server name passed as an argument replaces
                // the one taken from the network path.
                getServerNameFromUri();
                getParameters(args);

                // getParameters has already run here, so -o can suppress the shortcut.
                createShortCutOnDesktop(args);
                configureWindowsStartup();

                // Fills _servername from the saved file or the dialog only if neither source above
                // gave one.
                checkServerName();
                // Needs the final server name, which is why it follows checkServerName.
                cleanProgramsRegistry();

                killAndRemovePlugin();

                // The file name has to change before the [-FILENAME-] placeholder is replaced
                // below. For example, -s Blue gives "seldarex_blue.xap".
                if (!String.IsNullOrEmpty(_skinname))
                {
                    _filename = SolutionName.ToLower() + "_" + _skinname.ToLower() + ".xap";
                }

                // With no server from any source, or with -h, only the help text is shown and
                // nothing is launched.
                if (String.IsNullOrEmpty(_servername) || _showHelp)
                {
                    showHelpWindow();
                }
                else
                {
                    _urlOrigin = _urlOrigin.Replace("[-SERVER-]", _servername);
                    _urlCaller = _urlCaller.Replace("[-SERVER-]", _servername);
                    _urlCaller = _urlCaller.Replace("[-FILENAME-]", _filename);

                    // The protocol is chosen by probing the real package URL, so https is used
                    // only when the server actually serves the file over it.
                    string protocole = getWebProtocole(_urlCaller);

                    _urlOrigin = _urlOrigin.Replace("[-HTTP-]", protocole);
                    _urlCaller = _urlCaller.Replace("[-HTTP-]", protocole);

                    // Install and uninstall take precedence over a normal launch; if both flags
                    // are given, only install runs.
                    if (checkSilverlight())
                    {
                        if (_proceedInstall)
                        {
                            install();
                        }
                        else if (_proceedUninstall)
                        {
                            uninstall();
                        }
                        else
                        {
                            checkToStartCaller();
                        }
                    }
                    else
                    {
                        MessageBox.Show("Silverlight is not installed", "Error");
                    }
                }
            }
            catch (Exception ex)
            {
                // A WebException carries a prepared message such as the one from
                // currentVersionChanged, so the stack trace is left out for it.
                if (ex is WebException)
                {
                    MessageBox.Show(ex.Message, "Error Main");
                }
                else
                {
                    MessageBox.Show(ex.Message + "\r\n" + ex.StackTrace, "Error Main");
                }
            }
        }

        #region Main function

        /// <summary>
        /// Sends a HEAD request to the https form of the URL; anything other than a 200 answer,
        /// including a connection error, falls back to "http".
        /// </summary>
        private static string getWebProtocole(string uri)
        {
            if (uriExists(uri.Replace("[-HTTP-]", "https")))
            {
                return "https";
            }

            return "http";
        }

        /// <summary>
        /// Depends on getParameters having built _optionSet. The version shown is the file version
        /// of the running executable.
        /// </summary>
        private static void showHelpWindow()
        {
            FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string version = fvi.FileVersion;

            string appinfo = "{0} Launcher [version {1}]\r\n(c) 2016 TELVIREX. All rights reserved";
            appinfo = string.Format(appinfo, SolutionName, version);

            //add-in options
            string options = _optionSet.GetOptionDescriptions();

            MessageBox.Show(appinfo + "\r\n\r\n" + _option_usage + "\r\n\r\n" + options, "Information");
        }

        /// <summary>
        /// Creates %LOCALAPPDATA%\Microsoft\Silverlight first, then its OutOfBrowser subfolder;
        /// CreateDirectory would also build both at once, and existing folders are left untouched.
        /// </summary>
        private static void checkSilverlightFolder()
        {
            //%LOCALAPPDATA%\Microsoft\Silverlight\OutOfBrowser
            string silverlightfolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\Silverlight");
            if (!Directory.Exists(silverlightfolder))
            {
                Directory.CreateDirectory(silverlightfolder);
            }

            silverlightfolder = Path.Combine(silverlightfolder, "OutOfBrowser");
            if (!Directory.Exists(silverlightfolder))
            {
                Directory.CreateDirectory(silverlightfolder);
            }
        }

        /// <summary>
        /// Keeps the per-user Run value named "&lt;SolutionName&gt; Launcher" in line with -w. It
        /// is written only when missing, so an existing value keeps its old command line. Errors,
        /// including a missing Run key, are ignored.
        /// </summary>
        private static void configureWindowsStartup()
        {
            try
            {
                using (RegistryKey rkApp = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    string sValue = (string)rkApp.GetValue(SolutionName + " Launcher");

                    if (_windowsStartup && string.IsNullOrEmpty(sValue))
                    {
                        rkApp.SetValue(SolutionName + " Launcher", _runCommand, RegistryValueKind.String);
                    }
                    else if (!_windowsStartup && !string.IsNullOrEmpty(sValue))
                    {
                        rkApp.DeleteValue(SolutionName + " Launcher");
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Removes out-of-browser application folders whose names contain the server name, together
        /// with their per-user Uninstall registry entries. A folder is removed if it has no
        /// metadata file, or if its metadata mentions "startlauncher", the marker that
        /// checkToStartCaller adds to the origin.
        /// </summary>
        private static void cleanProgramsRegistry()
        {
            if (String.IsNullOrEmpty(_servername))
            {
                return;
            }

            try
            {
                // The search pattern is "*<server>*", so with server "srv" a folder named
                // "srv.123" or "my-srv" also matches.
                string[] folders = Directory.GetDirectories(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Silverlight\OutOfBrowser"), "*" + _servername + "*");

                foreach (string folder in folders)
                {
                    bool deleteFolder = false;

                    if (File.Exists(Path.Combine(folder, "metadata")))
                    {
                        // The metadata is read as UTF-16LE, and the match ignores case because the
                        // text is lowercased first.
                        string metadata = File.ReadAllText(Path.Combine(folder, "metadata"), Encoding.GetEncoding("UTF-16LE"));
                        if (metadata.ToLower().Contains("startlauncher"))
                        {
                            deleteFolder = true;
                        }
                    }
                    else
                    {
                        deleteFolder = true;
                    }

                    if (deleteFolder)
                    {
                        if (Directory.Exists(folder))
                        {
                            Directory.Delete(folder, true);
                        }

                        // The Uninstall key is named after the folder, so the folder's own name is
                        // the key to delete.
                        string previewId = Path.GetFileName(folder);
                        using (RegistryKey regapp = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + previewId))
                        {
                            if (regapp != null)
                            {
                                Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + previewId);
                            }
                        }
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Builds _runCommand from the executable path plus the original arguments joined by
        /// spaces, and writes it to fenrelix.tmp in the temp folder. Arguments are not quoted
        /// again, so an argument containing spaces is split when the command is reused.
        /// </summary>
        private static void createPathFile(string[] args)
        {
            try
            {
                _runCommand = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName + " " + string.Join(" ", args);

                using (StreamWriter sw = File.CreateText(Path.Combine(Path.GetTempPath(), "fenrelix.tmp")))
                {
                    sw.WriteLine(_runCommand);                   
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Looks for an existing .lnk on the desktop under any of three names, ignoring case, and
        /// creates one only if none exists, -o was not given and the server came from the network
        /// path.
        /// </summary>
        private static void createShortCutOnDesktop(string[] args)
        {
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

                DirectoryInfo dirInfo = new DirectoryInfo(desktop);
                bool shortcutExists = false;
                FileInfo[] files = dirInfo.GetFiles();
                if (files != null && files.Length > 0)
                {
                    for (int i = 0; i < files.Length; i++ )
                    {
                        FileInfo finfo = files[i];

                        // Each file is tested on its own and the loop stops at the first match, so
                        // the flag ends up true only if some file matched.
                        shortcutExists =    (finfo != null)
                                            && (finfo.Extension == ".lnk")
                                            && (finfo.Name.ToLower() == (ApplicationName.ToLower() + finfo.Extension.ToLower())
                                                || finfo.Name.ToLower() == ("SELDAREX_Caller".ToLower() + finfo.Extension.ToLower())
                                                || finfo.Name.ToLower() == ("SELDAREX Launcher".ToLower() + finfo.Extension.ToLower()));

                        if (shortcutExists)
                        {
                            break;
                        }
                    }
                }

                if (!shortcutExists && _createShortCutOnDesktop && _isServerNameFromUri)
                {
                    // The shortcut repeats this run's arguments, so opening it starts the launcher
                    // with the same options.
                    Shortcut.Create(Path.Combine(desktop, ShortcutName), Process.GetCurrentProcess().MainModule.FileName, string.Join(" ", args), null, ApplicationName, "", null);
                    // Cleared so that later code no longer treats the server name as coming from
                    // the network path once the shortcut exists.
                    _isServerNameFromUri = false;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs sllauncher.exe /uninstall for the package origin. The Wait setting chooses between
        /// waiting without a limit and waiting up to 30 seconds; if waiting throws, it tries again
        /// with the 30-second limit.
        /// </summary>
        private static void uninstall()
        {
            string sllauncher = Path.Combine(getProgramFilesPath(), @"Microsoft Silverlight\sllauncher.exe");
            string args = "/uninstall /origin:\"{0}\"";

            using (Process pr = Process.Start(sllauncher, string.Format(args, _urlCaller)))
            {
                try
                {
                    if (Settings.Default.Wait)
                    {
                        pr.WaitForExit();
                    }
                    else
                    {
                        pr.WaitForExit(30000);
                    }
                }
                catch
                {
                    pr.WaitForExit(30000);
                }
            }
        }

        /// <summary>
        /// Forces a fresh download of the package, then asks sllauncher.exe to install it from the
        /// local file with desktop and start menu shortcuts, overwriting any earlier install.
        /// </summary>
        private static void install()
        {
            _isShowSplashScreen = false;

            string sllauncher = Path.Combine(getProgramFilesPath(), @"Microsoft Silverlight\sllauncher.exe");
            string filePath = Path.Combine(_installPath, _filename);

            // CreateDirectory does nothing if the folder exists, and downloadCaller needs it
            // before saving the file.
            Directory.CreateDirectory(_installPath);
            downloadCaller(true);

            string args = "/install:\"{0}\" /origin:{1} /shortcut:desktop+startmenu /overwrite";
            args = string.Format(args, filePath, _urlCaller);

            using (Process pr = Process.Start(sllauncher, args))
            {
                try
                {
                    if (Settings.Default.Wait)
                    {
                        pr.WaitForExit();
                    }
                    else
                    {
                        pr.WaitForExit(30000);
                    }
                }
                catch
                {
                    pr.WaitForExit(30000);
                }
            }

            // Shown after the wait ends, whatever sllauncher's exit code was.
            MessageBox.Show("Installation Done", ApplicationName);
        }

        /// <summary>
        /// Reads the executable's own location as a URI. A network path such as
        /// \\srv1\share\app.exe gives a host of DNS or IPv4 type, so "srv1" becomes the server. A
        /// local drive path has no such host and leaves the fields as they were.
        /// </summary>
        private static void getServerNameFromUri()
        {
            Uri uriInfo;
            Uri.TryCreate(System.Reflection.Assembly.GetExecutingAssembly().Location, UriKind.RelativeOrAbsolute, out uriInfo);
            if (uriInfo.HostNameType == UriHostNameType.Dns || uriInfo.HostNameType == UriHostNameType.IPv4)
            {
                _servername = uriInfo.Host;
                _isServerNameFromUri = true;
            }
        }

        /// <summary>
        /// Adds the "?startlauncher" marker and an escaped user name to the origin, refreshes the
        /// local package if downloads are allowed, and launches it.
        /// </summary>
        private static void checkToStartCaller()
        {
            _urlOrigin += "?startlauncher";
            if (!String.IsNullOrEmpty(_username))
            {
                // EscapeDataString keeps the query intact. For example, "j doe" becomes
                // "&username=j%20doe".
                _urlOrigin += "&username=" + Uri.EscapeDataString(_username);
            }

            if (_autorizeDownloadCaller)
            {
                // Makes a HEAD request; a WebException here reaches Main's handler, so an
                // unreachable server stops the launch.
                bool downloadExist = currentVersionChanged();

                if (!Directory.Exists(_installPath))
                {
                    Directory.CreateDirectory(_installPath);
                }

                if (downloadExist)
                {
                    // true deletes and downloads again when the server size differs. false
                    // downloads only when the file is missing.
                    downloadCaller(true);
                }
                else
                {
                    downloadCaller(false);
                }
            }

            startCaller(getProgramFilesPath(), _urlOrigin);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Declares every option for NDesk.Options. For the flags without "=", NDesk passes null
        /// when a flag is switched off with a trailing "-", so the "v != null" checks act only when
        /// a flag is switched on.
        /// </summary>
        private static void getParameters(string[] args)
        {
            // -d is given in seconds and stored in milliseconds: "-d 3" gives 3000, while "-d 0",
            // a negative number or unreadable text gives 0, because TryParse yields 0 on failure.
            _optionSet = new OptionSet() {
                    { "u|username=",
                        _option_username,
                        v => { _username = v; } },
                    { "p|path=",
                        _option_installPath,
                        v => { _installPath = v; } },
                    { "c|usecurrentpath",
                        _option_usecurrentpath,
                        v => { if (v != null) _installPath = Directory.GetCurrentDirectory(); } },
                    { "d|delay=",
                        _option_delay,
                        v => { int.TryParse(v, out _delay); _delay *= 1000; if (_delay < 1000) _delay = 0; } },
                    { "N|nodownloadcaller",
                        _option_autorizeDownloadCaller,
                        v => { if (v != null) _autorizeDownloadCaller = false; } },
                    { "D|dontshowsplashscreen",
                        _option_showSplashScreen,
                        v => { if (v != null) _isShowSplashScreen = false; } },
                    { "s|skin=",
                        _option_skin,
                        v => { _skinname = v; } },
                    { "w|windowsstartup",
                        _option_windowsStartup,
                        v => { if (v != null) _windowsStartup = true; } },
                    { "h|?|help",
                        _option_help,
                        v => { _showHelp = (v != null); } },
                    { "o|dontcreateshortcut",
                        _option_dontCreateShortcut,
                        v => { if (v != null) _createShortCutOnDesktop = false; } },
                    { "killplugin",
                        _option_killPlugin,
                        v => { if (v != null) _killPlugin = true; } },
                    { "notkillplugin",
                        _option_dontkillPlugin,
                        v => { if (v != null) _killPlugin = false; } },
                    { "deleteplugin",
                        _option_deletePlugin,
                        v => { if (v != null) _deletePlugin = true; } },
                    { "install",
                        _option_install,
                        v => { if (v != null) _proceedInstall = true; } },
                    { "uninstall",
                        _option_uninstall,
                        v => { if (v != null) _proceedUninstall = true; } }
                    };

            // Parse returns the arguments that match no option; the first of these is taken as the
            // server name and the rest are ignored.
            List<string> extra = _optionSet.Parse(args);

            if (extra.Count > 0)
            {
                _servername = extra[0];
            }
        }

        /// <summary>
        /// Downloads the package into _installPath. A forced call deletes any existing copy first,
        /// and no download happens if the file is still there. The calling thread blocks on
        /// _locker_download until the completion handler sets it, while LoadingForm shows progress.
        /// Any error is thrown again with a "downloadCaller :" prefix.
        /// </summary>
        private static void downloadCaller(bool forceDownload = false)
        {
            try
            {
                string pathXap = Path.Combine(_installPath, _filename);
                if (File.Exists(pathXap) && forceDownload)
                {
                    File.Delete(pathXap);
                }

                if (!File.Exists(pathXap))
                {
                    LoadingForm.Open();
                    Thread t = new Thread(new ParameterizedThreadStart(onDownloadCaller));
                    t.Start(pathXap);
                    _locker_download.WaitOne();
                    LoadingForm.Quit();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("downloadCaller : " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on the worker thread and only starts the download: DownloadFileAsync returns at
        /// once, and the result arrives through the handlers. A failed download still raises the
        /// completion handler, so the waiting thread is released either way.
        /// </summary>
        private static void onDownloadCaller(object pathXap)
        {
            WebClient wc = new WebClient();
            wc.DownloadProgressChanged += new DownloadProgressChangedEventHandler(onDownloadCallerProgressChanged);
            wc.DownloadFileCompleted += new AsyncCompletedEventHandler(onDownloadCallerCompleted);
            wc.DownloadFileAsync(new Uri(_urlCaller), pathXap.ToString());

            LoadingForm.ChangeText(LoadingForm.LOC_TEXT.DOWNLOADING_CALLER);
        }

        /// <summary>
        /// Releases the thread waiting in downloadCaller. The completion arguments are not checked,
        /// so a missing file shows up only later, in onStartCaller.
        /// </summary>
        private static void onDownloadCallerCompleted(object sender, AsyncCompletedEventArgs e)
        {
            LoadingForm.ChangeProgressBar(-1);
            _locker_download.Set();
        }

        private static void onDownloadCallerProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            LoadingForm.ChangeProgressBar(e.ProgressPercentage);
        }

        /// <summary>
        /// Compares the server's Content-Length from a HEAD request with the size of the local
        /// package. It returns true when the header is missing or unreadable, when the file is
        /// absent or when the sizes differ; for example, 1048576 against a 1040000-byte file gives
        /// true. Only the byte count is compared, so equal sizes give false.
        /// </summary>
        private static bool currentVersionChanged()
        {
            try
            {
                WebRequest req = WebRequest.Create(_urlCaller);
                req.Method = "HEAD";
                using (WebResponse resp = req.GetResponse())
                {
                    int ContentLength;
                    if (int.TryParse(resp.Headers.Get("Content-Length"), out ContentLength))
                    {
                        string filePath = Path.Combine(_installPath, _filename);
                        if (File.Exists(filePath))
                        {
                            FileInfo fi = new FileInfo(filePath);
                            if (ContentLength != fi.Length)
                            {
                                return true;
                            }
                        }
                        else
                        {
                            return true;
                        }
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex is WebException)
                {
                    // The message is in French when the user interface language is French, and in
                    // English otherwise; the URL and the original error are always added.
                    bool isFr = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr";

                    string strLocator = isFr ? "Impossible de joindre le serveur.\r\n" : "Unable to reach the server.\r\n";
                    throw new WebException(strLocator + "\r\n" + _urlCaller + (isFr ? " innaccessible" : " not found") + "\r\n(" + ex.Message + ")");
                }
                else
                {
                    throw new Exception(_urlCaller + " not found" + "\r\n(" + ex.Message + ")");
                }
            }

            return false;
        }

        /// <summary>
        /// Shows the splash only when there is a positive delay to cover, then launches on a new
        /// thread. That thread is a foreground thread by default, so the process keeps running
        /// until the launch finishes even though Main returns.
        /// </summary>
        private static void startCaller(string programfiles, string urlorigin)
        {
            if (_delay > 0 && _isShowSplashScreen)
            {
                LoadingForm.Open();
            }

            Thread t = new Thread(new ParameterizedThreadStart(onStartCaller));
            t.Start(new string[] { programfiles, urlorigin });
        }

        /// <summary>
        /// Receives a two-item array holding the Program Files path and the origin. It waits for
        /// the delay, closes the splash it may have opened, then runs the package with sllauncher
        /// /emulate. Errors are reported in a message box, because nothing catches exceptions on
        /// this thread.
        /// </summary>
        private static void onStartCaller(object parameter)
        {
            try
            {
                string[] values = (string[])parameter;

                string programfiles = values[0];
                string urlorigin = values[1];

                if (_delay > 0)
                {
                    Thread.Sleep(_delay);

                    if (_isShowSplashScreen)
                    {
                        LoadingForm.Quit();
                    }
                }

                string filePath = Path.Combine(_installPath, _filename);
                if (File.Exists(filePath))
                {
                    // Removes "?startlauncher" lines from Silverlight's index for this server
                    // before sllauncher runs.
                    cleanServerInformationLocalCache();

                    using (Process pr = Process.Start(programfiles + @"\Microsoft Silverlight\sllauncher.exe", "/emulate:\"" + filePath + "\" /origin:\"" + urlorigin + "\" /overwrite"))
                    {
                        try
                        {
                            if (Settings.Default.Wait)
                            {
                                pr.WaitForExit();
                            }
                            else
                            {
                                // Waits 20 seconds here, while install and uninstall wait 30.
                                pr.WaitForExit(20000);
                            }

                            // Reached only if waiting did not throw, so the server name entered in
                            // the dialog is stored only after a normal run.
                            saveServerName();
                        }
                        catch
                        {
                            pr.WaitForExit(20000);
                        }
                    }
                }
                else
                {
                    MessageBox.Show(filePath + " doesn't exist !", "Error");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error onStartCaller");
            }
        }

        /// <summary>
        /// Edits
        /// %USERPROFILE%\AppData\LocalLow\Microsoft\Silverlight\OutOfBrowser\index\&lt;server&gt;.
        /// The LocalLow path is built from the parent folder of Roaming AppData. The file is
        /// rewritten only if some line contained "?startlauncher"; for example, with 3 lines and 1
        /// match, nb is 3 and the list holds 2, so the 2 remaining lines are written back.
        /// </summary>
        private static void cleanServerInformationLocalCache()
        {
            string localcachefile = Path.Combine(Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).FullName, @"LocalLow\Microsoft\Silverlight\OutOfBrowser\index\" + _servername);
            if (File.Exists(localcachefile))
            {
                bool needToClean = false;
                List<string> lines = new List<string>();

                using (StreamReader sr = new StreamReader(localcachefile, Encoding.GetEncoding("UTF-16LE")))
                {
                    int nb = 0;
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (!line.Contains("?startlauncher"))
                        {
                            lines.Add(line);
                        }

                        nb++;
                    }

                    if (nb != lines.Count)
                    {
                        needToClean = true;
                    }
                }

                if (needToClean)
                {
                    // Each kept line ends with CRLF, including the last one.
                    string fileContent = string.Join("\r\n", lines.ToArray()) + "\r\n";

                    using (FileStream fs = new FileStream(localcachefile, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite))
                    {
                        // Two bytes per char: BlockCopy copies the chars' in-memory UTF-16 code
                        // units, which on little-endian Windows matches the UTF-16LE used to read
                        // the file. No byte-order mark is written.
                        byte[] info = new byte[fileContent.Length * 2];

                        Buffer.BlockCopy(fileContent.ToCharArray(), 0, info, 0, info.Length);

                        // Truncates first, so shorter new content leaves no old bytes at the end.
                        fs.SetLength(0);
                        fs.Write(info, 0, info.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Returns ProgramFiles(x86) for a 64-bit process, or for a 32-bit process on 64-bit
        /// Windows (where PROCESSOR_ARCHITEW6432 is set), and ProgramFiles otherwise.
        /// </summary>
        private static string getProgramFilesPath()
        {
            if (IntPtr.Size == 8 || !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")))
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }
            return Environment.GetEnvironmentVariable("ProgramFiles");
        }

        /// <summary>
        /// Returns true right away when Silverlight is found. Otherwise it runs the installer and
        /// then checks the registry again, so the final result depends on that second check, not on
        /// what installSilverlight returned.
        /// </summary>
        private static bool checkSilverlight()
        {
            bool result = true;

            try
            {
                if (!isSilverlightInstalled())
                {
                    result = installSilverlight();

                    result = isSilverlightInstalled();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error checkSilverlight");
            }

            return result;
        }

        /// <summary>
        /// On AMD64 it reads the Wow6432Node key instead. Only the first character of the Version
        /// value is parsed: "5.1.50918.0" gives 5 and passes, while "4.0.60831.0" gives 4 and
        /// fails.
        /// </summary>
        private static bool isSilverlightInstalled()
        {
            string arch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            RegistryKey hklm = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Silverlight", false);
            if (arch == "AMD64")
            {
                hklm = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\Microsoft\Silverlight", false);
            }

            if (hklm == null)
            {
                return false;
            }

            //Version
            string strversion = hklm.GetValue("Version").ToString();
            string first = string.Empty;
            int version = -1;

            if (!String.IsNullOrEmpty(strversion))
            {
                first = strversion.Substring(0, 1);
            }

            if (!String.IsNullOrEmpty(first))
            {
                version = int.Parse(first);
            }

            if (version < 5)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Picks the x64 or x86 installer from PROCESSOR_ARCHITECTURE and downloads it into
        /// %TEMP%\Silverlight unless it is already there, waiting on _locker_download. It then runs
        /// the installer silently and gives it up to 600000 ms, which is 10 minutes. It returns
        /// true only when the installer exits within that time. The splash is closed on every path.
        /// </summary>
        private static bool installSilverlight()
        {
            LoadingForm.Open();

            try
            {
                string arch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");

                Thread t = new Thread(new ParameterizedThreadStart(onDownloadSilverlight));

                string tempPath = Path.GetTempPath();
                string pathSLF = Path.Combine(tempPath, "Silverlight");
                string filename = string.Empty;

                if (arch == "AMD64")
                {
                    filename = "Silverlight_x64.exe";
                }
                else
                {
                    filename = "Silverlight.exe";
                }

                if (!File.Exists(Path.Combine(pathSLF, filename)))
                {
                    if (!Directory.Exists(Path.Combine(tempPath, "Silverlight")))
                    {
                        Directory.CreateDirectory(Path.Combine(tempPath, "Silverlight"));
                    }

                    // This is the only path that starts the worker thread; when the installer is
                    // already cached, the event is not waited on.
                    t.Start(new string[] { pathSLF, filename });
                    _locker_download.WaitOne();
                }

                if (File.Exists(Path.Combine(pathSLF, filename)))
                {
                    LoadingForm.ChangeText(LoadingForm.LOC_TEXT.INSTALLING_SILVERLIGHT);
                    LoadingForm.ChangeProgressBar(101);

                    using (Process pr = Process.Start(Path.Combine(pathSLF, filename), "/q /doNotRequireDRMPrompt"))
                    {
                        if(pr.WaitForExit(600000))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error Install Silverlight");
            }
            finally
            {
                LoadingForm.Quit();
            }

            return false;
        }

        /// <summary>
        /// Starts the Silverlight download on the worker thread. If no source answers, or starting
        /// fails, it sets _locker_download itself so that installSilverlight does not wait forever.
        /// </summary>
        private static void onDownloadSilverlight(object parameter)
        {
            try
            {
                string[] values = (string[])parameter;

                string path = values[0];
                string filename = values[1];

                string uri = getUriToDownloadSilverlight(filename);
                if (String.IsNullOrEmpty(uri))
                {
                    throw new Exception(String.Format("Impossible to download Silverlight ({0})", filename));
                }

                WebClient wc = new WebClient();
                wc.DownloadProgressChanged += new DownloadProgressChangedEventHandler(onDownloadSilverlightProgressChanged);
                wc.DownloadFileCompleted += new AsyncCompletedEventHandler(onDownloadSilverlightCompleted);

                wc.DownloadFileAsync(new Uri(uri), Path.Combine(path, filename));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error onDownloadSilverlight");
                _locker_download.Set();
            }
        }

        /// <summary>
        /// Tries four sources in fixed order: the launcher server over http, then over https, then
        /// an internet download host, then the public getsilverlight handler. It returns the first
        /// one that answers a HEAD request with 200, or null if none does.
        /// </summary>
        private static string getUriToDownloadSilverlight(string filename)
        {
            //Format every URI and Return the first that exist

            string uriInternalFormat = "{0}://{1}/seldarex/silverlight/{2}";
            string uriInternet = string.Format("https://applications.telvirex.example/Silverlight/{0}", filename);
            string uriIE = "http://www.microsoft.com/getsilverlight/handlers/getsilverlight.ashx";

            if (uriExists(string.Format(uriInternalFormat, "http", _servername, filename)))
            {
                return string.Format(uriInternalFormat, "http", _servername, filename);
            }

            if (uriExists(string.Format(uriInternalFormat, "https", _servername, filename)))
            {
                return string.Format(uriInternalFormat, "https", _servername, filename);
            }

            if (uriExists(uriInternet))
            {
                return uriInternet;
            }

            if (uriExists(uriIE))
            {
                return uriIE;
            }
            

            return null;
        }

        /// <summary>
        /// True only for a 200 response to a HEAD request; error statuses, which GetResponse throws
        /// as WebException, and any other exception give false.
        /// </summary>
        private static bool uriExists(string url)
        {
            try 
	        {
                bool result = false;

                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
                webRequest.Method = "HEAD";

                using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                {
                    result = webResponse.StatusCode == HttpStatusCode.OK;
                }

                return result;
	        }
	        catch (Exception)
	        {
                return false;
	        }
        }

        private static void onDownloadSilverlightCompleted(object sender, AsyncCompletedEventArgs e)
        {
            LoadingForm.ChangeProgressBar(-1);
            _locker_download.Set();
        }

        /// <summary>
        /// The text is set again on each progress event, because the same splash was showing
        /// another text before the download began.
        /// </summary>
        private static void onDownloadSilverlightProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            LoadingForm.ChangeProgressBar(e.ProgressPercentage);
            LoadingForm.ChangeText(LoadingForm.LOC_TEXT.DOWNLOADING_SILVERLIGHT);
        }

        /// <summary>
        /// Makes sure %AppData%\.Telvirex exists, then fills a still-empty server name first from
        /// servername.cnf and then from ServerInfoForm. Only the dialog path sets _serverInfo,
        /// which later allows saveServerName to store the name.
        /// </summary>
        private static void checkServerName()
        {
            string dirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @".Telvirex");
            if (!File.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }

            if (String.IsNullOrEmpty(_servername))
            {
                if (File.Exists(Path.Combine(dirPath, "servername.cnf")))
                {
                    _servername = File.ReadAllText(Path.Combine(dirPath, "servername.cnf"));
                }

                if (String.IsNullOrEmpty(_servername))
                {
                    _serverInfo = ServerInfoForm.Open();

                    if (_serverInfo != null)
                    {
                        _servername = _serverInfo.ServerName;
                    }
                }
            }
        }

        /// <summary>
        /// Called after a launch. It does nothing unless the name came from the dialog, and it
        /// writes servername.cnf only if the user chose to save it, replacing any earlier content.
        /// </summary>
        private static void saveServerName()
        {
            if (_serverInfo != null)
            {
                string dirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @".Telvirex");

                _servername = _serverInfo.ServerName;

                if (_serverInfo.SaveServerName)
                {
                    using (StreamWriter sw = File.CreateText(Path.Combine(dirPath, "servername.cnf")))
                    {
                        sw.Write(_servername);
                    }
                }
            }
        }

        /// <summary>
        /// Asking to delete the add-on also forces the processes to be killed first, so their files
        /// can be removed. After killing &lt;SolutionName&gt;_AddOn processes it waits 2 seconds
        /// before touching the %TEMP% folder. Every error is swallowed.
        /// </summary>
        private static void killAndRemovePlugin()
        {
            try
            {
                if (_deletePlugin)
                {
                    _killPlugin = true;
                }

                if (_killPlugin)
                {
                    Process[] processes = Process.GetProcessesByName(SolutionName + "_AddOn");

                    foreach(Process process in processes)
                    {
                        process.Kill();
                    }

                    Thread.Sleep(2000);
                }

                if (_deletePlugin)
                {
                    string tempPath = Path.GetTempPath();
                    string pluginPath = Path.Combine(tempPath, SolutionName + "_AddOn");

                    if (Directory.Exists(pluginPath))
                    {
                        try
                        {
                            DirectoryInfo dirInfo = new DirectoryInfo(pluginPath);
                            dirInfo.Delete(true);
                        }
                        catch (Exception)
                        {
                            // If removing the whole folder fails, the contents are removed instead
                            // and the folder itself is kept.
                            clearDirectory(pluginPath);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Deletes files first, then subfolders with everything in them. Everything sits in one try
        /// block, so the first failure stops the rest and is ignored.
        /// </summary>
        private static void clearDirectory(string path)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(path);

            try
            {
                foreach (FileInfo fi in dirInfo.GetFiles())
                {
                    fi.Delete();
                }

                foreach (DirectoryInfo di in dirInfo.GetDirectories())
                {
                    di.Delete(true);
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
