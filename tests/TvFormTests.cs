/*
 * Each test gets a fresh install root from Prepare and opens the form. It then reads or changes
 * the form's private controls and fields by name through reflection. Results are checked in
 * control text, the settings file and the diagnostics log. Prepare aims update checks at port 1 on
 * localhost, not at the test server on 443. Close disposes the form and clears the runtime-folder
 * variable, so nothing a test sets carries into the next one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Jallalia.TV;
using Microsoft.Web.WebView2.WinForms;
using NUnit.Framework;
using static Jallalia.Tests.Support;

namespace Jallalia.Tests
{
    /// <summary>Opens TvForm in this process as Program.Run does, with the stand-in browser.</summary>
    [Apartment(ApartmentState.STA)]
    public sealed class TvFormTests
    {
        string qa;
        TvForm form;

        [SetUp]
        public void Prepare() {
            qa = Root();
            // Options is static on Program, so it must be replaced before each form is created.
            Jallalia.TV.Program.Options = Options(qa);
            Jallalia.TV.Program.Options.ManifestUrl = "https://localhost:1/live-tv/windows/latest.json";
        }

        [TearDown]
        public void Close() { if (form != null) { form.Close(); form.Dispose(); form = null; } Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null); }

        string Settings { get { return Path.Combine(qa, "LiveTV", "settings.json"); } }
        T Get<T>(string name) { return Field<T>(form, name); }
        /// <summary>
        /// Searches the whole control tree for a button with exactly this text. First throws if
        /// there is none.
        /// </summary>
        Button Button(string text) { return AllControls(form).OfType<Button>().First(b => b.Text == text); }
        static IEnumerable<Control> AllControls(Control parent) { foreach (Control c in parent.Controls) { yield return c; foreach (var d in AllControls(c)) yield return d; } }

        void Open() {
            form = new TvForm(); form.Show();
            // Open returns once the first navigation has ended or the form has logged a missing
            // runtime. If neither appears within Pump's default 20 seconds, the test fails and
            // prints the log.
            Assert.That(Pump(() => Log(qa).Contains("NAV-END") || Log(qa).Contains("WEBVIEW-MISSING")), Is.True, Log(qa));
        }

        void Navigate(string uri) { Get<WebView2>("browser").CoreWebView2.Navigate(uri); }

        [Test]
        public void SearchAndFavouritesOnlyFilterTheList() {
            // The settings are written before the form exists, because the constructor reads them.
            File.WriteAllText(Settings, "{\"favorites\":[\"ytn\"]}");
            Open();
            var list = Get<ListBox>("list");
            Assert.That(list.Items.Count, Is.EqualTo(10));
            Get<TextBox>("search").Text = "kbs";
            Assert.That(list.Items.Cast<Channel>().Select(c => c.id), Is.EqualTo(new[] { "kbs1", "kbs2" }));
            // With the search cleared, the favourites filter alone must leave only the saved
            // favourite, ytn.
            Get<TextBox>("search").Text = "";
            Get<CheckBox>("favoritesOnly").Checked = true;
            Assert.That(list.Items.Cast<Channel>().Select(c => c.id), Is.EqualTo(new[] { "ytn" }));
        }

        [Test]
        public void SelectingAChannelNavigatesAndShowsTheResult() {
            Open();
            // Opening navigates to the first channel's page, and that navigation is expected to
            // fail here, leaving the failure message shown.
            Assert.That(Log(qa), Does.Contain("NAV-START https://onair.kbs.co.kr/index.html"));
            var message = Get<Label>("message");
            Assert.That(message.Text, Does.StartWith("방송 화면을 열지 못했습니다 · "));
            // ManifestUrl is served by the test server, so this navigation succeeds, which hides
            // the message and ends loading.
            Navigate(ManifestUrl);
            Assert.That(Pump(() => !message.Visible), Is.True, message.Text);
            Assert.That(Get<bool>("loading"), Is.False);
        }

        [Test]
        public void NavigationRulesUpgradeHttpStopLoopsAndBlockOtherSchemes() {
            Open();
            var message = Get<Label>("message");
            Navigate("http://localhost:1/a");
            Assert.That(Pump(() => Log(qa).Contains("NAV-START https://localhost/a")), Is.True, Log(qa));
            Assert.That(Log(qa), Does.Contain("HTTPS-UPGRADE https://localhost/a"));
            // Asking for the same http address again is logged as a redirect loop and ends with
            // the secure-connection message.
            Navigate("http://localhost:1/a");
            Assert.That(Pump(() => Log(qa).Contains("HTTPS-REDIRECT-LOOP https://localhost/a")), Is.True, Log(qa));
            Assert.That(message.Text, Is.EqualTo("공식 방송사의 보안 연결을 열지 못했습니다. 다시 시도해 주세요."));
            Navigate("ftp://localhost/b");
            Assert.That(Pump(() => Log(qa).Contains("NAV-BLOCK")), Is.True);
            // The blocked address is logged as scheme:host/path, with no slashes after the colon.
            Assert.That(Log(qa), Does.Contain(" ftp:localhost/b" + Environment.NewLine));
        }

        [Test]
        public void FavouriteToggleIsSavedAndStarred() {
            Open();
            var favorite = Get<Button>("favorite");
            // Each click toggles the selected channel, which is kbs1 after Open, and rewrites the
            // settings file at once.
            favorite.PerformClick();
            Assert.That(favorite.Text, Is.EqualTo("★"));
            Assert.That(File.ReadAllText(Settings), Does.Contain("\"favorites\":[\"kbs1\"]"));
            favorite.PerformClick();
            Assert.That(favorite.Text, Is.EqualTo("☆"));
            Assert.That(File.ReadAllText(Settings), Does.Contain("\"favorites\":[]"));
        }

        [Test]
        public void LastChannelAndClampedSizeAreRestored() {
            File.WriteAllText(Settings, "{\"lastChannel\":\"ytn\",\"width\":2400,\"height\":500}");
            Open();
            // The stored 2400×500 is clamped to 1800×540, and closing writes the clamped width
            // back rather than the stored one.
            Assert.That(form.Size, Is.EqualTo(new System.Drawing.Size(1800, 540)));
            Assert.That(Get<Channel>("selected").id, Is.EqualTo("ytn"));
            form.Close();
            Assert.That(File.ReadAllText(Settings), Does.Contain("\"lastChannel\":\"ytn\"").And.Contain("\"width\":1800"));
        }

        /// <summary>
        /// The four cases are a missing file, text that is not JSON, a JSON null, and a null
        /// favourites list. Each must leave an empty favourites list and the default 1120×740 size.
        /// </summary>
        [TestCase(null)]
        [TestCase("{not json")]
        [TestCase("null")]
        [TestCase("{\"lastChannel\":\"mbc\",\"favorites\":null}")]
        public void UnusableSettingsFallBackToDefaults(string text) {
            if (text != null) File.WriteAllText(Settings, text);
            // The form is only constructed, not shown, so the test sees what loading the settings
            // alone produced.
            form = new TvForm();
            var preferences = Get<TvPreferences>("preferences");
            Assert.That(preferences.favorites, Is.Empty);
            Assert.That(form.Size, Is.EqualTo(new System.Drawing.Size(1120, 740)));
        }

        [Test]
        public void SleepTimerCountsDownAndBlanksThePlayer() {
            Open();
            // Index 1 must be the 15-minute choice, which the title then shows as a countdown.
            Get<ComboBox>("sleep").SelectedIndex = 1;
            Assert.That(Pump(() => form.Text == "실시간 TV · 종료까지 15분", 3), Is.True, form.Text);
            // Moving the private sleepAt into the past lets the next timer tick run the sleep
            // action without waiting 15 minutes.
            Set(form, "sleepAt", DateTime.Now.AddSeconds(-1));
            Assert.That(Pump(() => Get<Label>("message").Text.StartsWith("취침 예약으로 재생을 종료했습니다."), 3), Is.True);
            // The sleep action navigates the player a second time. The test waits for that
            // navigation's end in the log, then checks that the choice went back to index 0.
            Assert.That(Pump(() => Log(qa).Contains("NAV-END 2 latest=1 True"), 3), Is.True, Log(qa));
            Assert.That(Get<ComboBox>("sleep").SelectedIndex, Is.EqualTo(0));
        }

        [Test]
        public void FullScreenFromButtonKeysAndPage() {
            Open();
            var sidebar = Get<Panel>("sidebar");
            Button("전체 화면").PerformClick();
            // The button enters full screen, hiding the sidebar and showing the exit button.
            Assert.That(Get<bool>("fullScreen") && !sidebar.Visible && Get<Button>("exitFull").Visible, Is.True);
            // The first Escape must leave full screen and bring back the sidebar. A second Escape
            // while not in full screen must not re-enter it.
            Press(Keys.Escape);
            Assert.That(Get<bool>("fullScreen") || !sidebar.Visible, Is.False);
            Press(Keys.Escape);
            Assert.That(Get<bool>("fullScreen"), Is.False);
            Press(Keys.F11);
            Assert.That(Get<bool>("fullScreen"), Is.True);
            // The page's gj-escape command goes through the private HandleWebCommand. Leaving full
            // screen may happen on a later message, hence the pump.
            typeof(TvForm).GetMethod("HandleWebCommand", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(form, new object[] { "gj-escape" });
            Assert.That(Pump(() => !Get<bool>("fullScreen"), 3), Is.True);
        }

        /// <summary>
        /// Calls the protected Control.OnKeyDown on the form, so its key handling runs without a
        /// real key press or focus.
        /// </summary>
        void Press(Keys key) { typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(form, new object[] { new KeyEventArgs(key) }); }

        [Test]
        public void MissingRuntimeOffersTheInstallAndAChannelRetries() {
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", Path.Combine(qa, "missing"));
            Open();
            Assert.That(Get<Button>("runtime").Visible, Is.True);
            Assert.That(Get<Label>("message").Text, Is.EqualTo("재생에 필요한 Microsoft WebView2 Runtime이 없습니다."));
            // With the variable cleared, picking a channel must retry creating the browser. ready
            // then turns true, the runtime button hides and a navigation starts.
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null);
            Get<ListBox>("list").SelectedIndex = 5;
            Assert.That(Pump(() => Get<bool>("ready")), Is.True, Log(qa));
            Assert.That(Get<Button>("runtime").Visible, Is.False);
            Assert.That(Pump(() => Log(qa).Contains("NAV-START https://")), Is.True);
            // NAV-START lines are counted before Retry, so the check needs a new start rather than
            // the earlier one.
            int starts = Log(qa).Split('\n').Count(l => l.Contains("NAV-START"));
            Get<Button>("retry").PerformClick();
            Assert.That(Pump(() => Log(qa).Split('\n').Count(l => l.Contains("NAV-START")) > starts), Is.True);
        }

        [Test]
        public void InfoDialogShowsVersionAndNotices() {
            Open();
            string text = null;
            // The dialog is modal, so PerformClick blocks until it closes. This timer therefore
            // fires inside the dialog's message loop, copies its only text box and closes it.
            var timer = new System.Windows.Forms.Timer { Interval = 300 };
            timer.Tick += delegate {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "실시간 TV · 앱 정보");
                if (dialog == null) return;
                timer.Stop(); text = dialog.Controls.OfType<TextBox>().Single().Text; dialog.Close();
            };
            timer.Start();
            Button("정보").PerformClick();
            Assert.That(text, Does.StartWith("실시간 TV 1.0.0\r\n"));
            Assert.That(text, Does.Contain(Jallalia.TV.Program.ResourceText("TV.Notices.txt").Trim()).And.Contain("Microsoft"));
        }
    }
}
