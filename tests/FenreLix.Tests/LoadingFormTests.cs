/*
 * The LoadingForm splash is opened through its static Open, and the test waits until it is ready.
 * The form object is then reached through the private static _splashscreen field, and control
 * texts are read with Invoke on the thread that owns the splash. The it-IT case expects the
 * English texts.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FenreLix.Tests
{
    // Job 10: the splash, opened and driven as Program does it
    public class LoadingFormTests
    {
        [Fact]
        public void SplashTakesTheCultureTextsAndColour()
        {
            try
            {
                Assert.Equal(new[] { "Chargement...", "Téléchargement de\nSELDAREX Caller..." }, splashTexts("fr-FR"));
                Assert.Equal(new[] { "Laden...", "Herunterladen\nSELDAREX Caller..." }, splashTexts("de-DE"));
                Assert.Equal(new[] { "Loading...", "Downloading\nSELDAREX Caller..." }, splashTexts("it-IT"));
            }
            finally
            {
                // Resetting to null makes threads fall back to the system culture for the tests
                // that follow.
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
        }

        [Fact]
        public void UpdatesAndQuitGoThroughOnceTheSplashIsClosed()
        {
            LoadingForm splash = openSplash();
            // As the user closing it while a download still reports
            splash.Invoke(new MethodInvoker(splash.Close));

            Thread download = new Thread(() =>
            {
                LoadingForm.ChangeText(LoadingForm.LOC_TEXT.DOWNLOADING_CALLER);
                LoadingForm.ChangeProgressBar(-1);
                LoadingForm.Quit();
            });
            download.IsBackground = true;
            download.Start();
            Assert.True(download.Join(10000));
        }

        private static string[] splashTexts(string culture)
        {
            // The default thread culture is set rather than this thread's, so it also reaches the
            // thread whose controls are read through Invoke.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo(culture);
            LoadingForm splash = openSplash();
            // ARGB values are compared, so a named colour and an HTML colour of the same value
            // count as equal.
            Assert.Equal(ColorTranslator.FromHtml((string)ProgramAccess.Get("BgColor")).ToArgb(), splash.BackColor.ToArgb());
            string loading = (string)splash.Invoke(new Func<string>(() => splash.Controls["label1"].Text));

            LoadingForm.ChangeText(LoadingForm.LOC_TEXT.DOWNLOADING_CALLER);
            string downloading = (string)splash.Invoke(new Func<string>(() => splash.Controls["label3"].Text));
            LoadingForm.Quit();
            return new[] { loading, downloading };
        }

        private static LoadingForm openSplash()
        {
            LoadingForm.Open();
            // Waits for the splash to be loaded, as the download progress does
            LoadingForm.ChangeProgressBar(50);
            return (LoadingForm)typeof(LoadingForm).GetField("_splashscreen", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }
    }
}
