/*
 * Shows a TV-player window: a sidebar lists the bundled channel catalog, filtered by search text
 * and a favourites check box, and a player panel hosts one WebView2 that loads the chosen
 * channel's web page. Every channel change (list click, retry, browser start-up) goes through
 * SelectChannel, which saves preferences and navigates. NavigationStarting and NavigationCompleted
 * then track the newest navigation and hand off to PresentPlayer, which runs a bundled script
 * against the page. A one-second timer drives the sleep countdown and keeps calling PresentPlayer
 * while a load is pending. The flags ready, loading, fullScreen and refreshing are shared by these
 * paths.
 */
using Jallalia.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Jallalia.TV;

internal sealed class TvForm : Form
{
    /// <summary>
    /// Handled in WndProc: a non-zero WParam means the application is being activated, which is
    /// when the updater is told the app is in the foreground.
    /// </summary>
    private const int ActivateAppMessage = 0x1C;
    private readonly List<Channel> channels;
    /// <summary>
    /// Loaded from settings.json in the constructor and written back by Save; after the
    /// constructor, favorites is never null.
    /// </summary>
    private TvPreferences preferences;
    private WindowsUpdater? updater;
    private readonly Panel sidebar = new(), header = new(), footer = new(), player = new();
    private readonly TextBox search = new();
    private readonly CheckBox favoritesOnly = new();
    private readonly ListBox list = new();
    private readonly Label current = new(), message = new(), updateStatus = new();
    private readonly ProgressBar progress = new();
    private readonly Button favorite = new(), retry = new(), exitFull = new(), runtime = new();
    private readonly ComboBox sleep = new();
    private readonly Timer clock = new();
    private WebView2? browser;
    private Channel? selected;
    /// <summary>
    /// ready is true once CoreWebView2 is initialized and false after an init or process failure;
    /// loading runs from navigation start until the page script reports success or the navigation
    /// fails; refreshing silences list selection events while RenderChannels rebuilds the list.
    /// </summary>
    private bool ready, loading, fullScreen, refreshing;
    private bool initializing;
    /// <summary>
    /// Id of the last navigation let through by NavigationStarting; completions carrying any other
    /// id are ignored, so a slow earlier page cannot change the status.
    /// </summary>
    private ulong latestNavigationId;
    /// <summary>
    /// Last https address produced by upgrading an http navigation; seeing the same upgrade twice
    /// is treated as a redirect loop. SelectChannel clears it for each channel.
    /// </summary>
    private string upgradedNavigation = "";
    private DateTime? sleepAt;
    /// <summary>
    /// These three are captured on entering full screen and restored on leaving it.
    /// </summary>
    private FormBorderStyle oldBorder;
    private Rectangle oldBounds;
    private FormWindowState oldState;
    private readonly string settings;
    public TvForm()
    {
        settings = Path.Combine(Program.Options.InstallDirectory, "settings.json");
        // A later fallback reads channels[0], so the catalog must hold at least one entry for
        // browser start-up to succeed.
        channels = new JavaScriptSerializer().Deserialize<List<Channel>>(Program.ResourceText("TV.Channels.json"))!;
        // Any failure (missing file, bad JSON) falls back to defaults, and ?? also covers a file
        // holding JSON null.
        try { preferences = new JavaScriptSerializer().Deserialize<TvPreferences>(File.ReadAllText(settings)) ?? new TvPreferences(); } catch (Exception) { preferences = new TvPreferences(); }
        // A saved file may lack the list, and DrawChannel, RenderChannels and the favourite button
        // all call Contains on it.
        preferences.favorites ??= new List<string>();
        Text = "실시간 TV · " + Application.ProductVersion; Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)!;
        Font = new Font("맑은 고딕", 10F); BackColor = Color.FromArgb(246, 249, 247); MinimumSize = new Size(800, 540);
        // The saved size is clamped to 800–1800 wide and 540–1200 high; a saved width of 2400
        // becomes 1800, and 500 becomes 800.
        Size = new Size(Math.Max(800, Math.Min(1800, preferences.width)), Math.Max(540, Math.Min(1200, preferences.height)));
        // With more than one screen, the window opens on the second entry of Screen.AllScreens, 40
        // px inside its working area; KeyPreview lets the form's KeyDown see F11 and Esc before
        // child controls do.
        StartPosition = FormStartPosition.Manual; var screens = Screen.AllScreens; var target = screens.Length > 1 ? screens[1] : Screen.PrimaryScreen!; Location = new Point(target.WorkingArea.Left + 40, target.WorkingArea.Top + 40); KeyPreview = true;
        sidebar.Dock = DockStyle.Left; sidebar.Width = 205; sidebar.Padding = new Padding(14); sidebar.BackColor = Color.White;
        var title = new Label { Text = "채널", Dock = DockStyle.Top, Height = 36, Font = new Font(Font, FontStyle.Bold) };
        search.Dock = DockStyle.Top; search.Height = 30; search.AccessibleName = "채널 검색";
        search.TextChanged += delegate { RenderChannels(); };
        search.GotFocus += delegate { search.SelectAll(); };
        favoritesOnly.Text = "즐겨찾기만"; favoritesOnly.Dock = DockStyle.Top; favoritesOnly.Height = 40; favoritesOnly.CheckedChanged += delegate { RenderChannels(); };
        list.Dock = DockStyle.Fill; list.BorderStyle = BorderStyle.None; list.ItemHeight = 40; list.DrawMode = DrawMode.OwnerDrawFixed; list.AccessibleName = "TV 채널 목록";
        list.DrawItem += DrawChannel;
        // Selection changes made by RenderChannels itself are skipped through refreshing, so
        // rebuilding the list never reloads the player.
        list.SelectedIndexChanged += async delegate { if (refreshing || list.SelectedItem == null) return; await SelectChannel((Channel)list.SelectedItem); };
        // Docked controls added later are laid out first, so the title sits topmost, then search,
        // then the check box, and the list fills what remains.
        sidebar.Controls.Add(list); sidebar.Controls.Add(favoritesOnly); sidebar.Controls.Add(search); sidebar.Controls.Add(title);
        header.Dock = DockStyle.Top; header.Height = 64; header.Padding = new Padding(16, 12, 12, 10); header.BackColor = Color.White;
        current.Text = "채널을 선택하세요"; current.AutoSize = false; current.Dock = DockStyle.Fill; current.TextAlign = ContentAlignment.MiddleLeft; current.Font = new Font(Font, FontStyle.Bold);
        favorite.Text = "☆"; favorite.Dock = DockStyle.Right; favorite.Width = 44; favorite.AccessibleName = "즐겨찾기 추가 또는 해제";
        // Re-rendering updates the star prefixes and the favourites-only filter; if the filter
        // removes the current channel, the list loses its selection but selected and the player
        // stay unchanged.
        favorite.Click += delegate { if (selected == null) return; if (preferences.favorites.Contains(selected.id)) preferences.favorites.Remove(selected.id); else preferences.favorites.Add(selected.id); Save(); UpdateFavorite(); RenderChannels(); };
        var full = new Button { Text = "전체 화면", Dock = DockStyle.Right, Width = 108 }; full.Click += delegate { ToggleFullscreen(); };
        // The combo index maps into minutes, so index 2 sets the deadline 30 minutes from the
        // moment of choosing; index 0 clears it.
        sleep.Dock = DockStyle.Right; sleep.Width = 125; sleep.DropDownStyle = ComboBoxStyle.DropDownList; sleep.AccessibleName = "취침 예약"; sleep.Items.AddRange(new object[] { "예약 꺼짐", "15분 후 종료", "30분 후 종료", "60분 후 종료", "90분 후 종료", "120분 후 종료" }); sleep.SelectedIndex = 0; sleep.SelectedIndexChanged += delegate { var minutes = new[] { 0, 15, 30, 60, 90, 120 }; sleepAt = sleep.SelectedIndex <= 0 ? null : DateTime.Now.AddMinutes(minutes[sleep.SelectedIndex]); };
        // If the browser is not ready, SelectChannel re-runs InitializeBrowser, so this button
        // also recovers from a missing runtime or a crashed web process.
        retry.Text = "다시 시도"; retry.Dock = DockStyle.Right; retry.Width = 100; retry.Click += async delegate { if (selected != null) await SelectChannel(selected); };
        header.Controls.Add(current); header.Controls.Add(favorite); header.Controls.Add(retry); header.Controls.Add(full); header.Controls.Add(sleep);
        footer.Dock = DockStyle.Bottom; footer.Height = 66; footer.Padding = new Padding(14, 5, 12, 5); footer.BackColor = Color.White;
        updateStatus.Dock = DockStyle.Fill; updateStatus.Text = "앱을 여는 중…"; updateStatus.Font = new Font(Font.FontFamily, 9F); updateStatus.TextAlign = ContentAlignment.MiddleLeft;
        var info = new Button { Text = "정보", Dock = DockStyle.Right, Width = 56 }; info.Click += delegate { using var form = new Form { Text = "실시간 TV · 앱 정보", Size = new Size(660, 500), StartPosition = FormStartPosition.CenterParent }; form.Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = "실시간 TV " + Application.ProductVersion + "\r\n공식 방송사의 웹 플레이어를 앱 안에서 엽니다.\r\n\r\n" + Program.ResourceText("TV.Notices.txt") }); form.ShowDialog(this); };
        // Does nothing until the Shown handler has created the updater.
        var checkUpdate = new Button { Text = "업데이트 확인", Dock = DockStyle.Right, Width = 130 }; checkUpdate.Click += delegate { if (updater != null) { updater.Check(true); } };
        progress.Dock = DockStyle.Bottom; progress.Height = 5; progress.Visible = false;
        footer.Controls.Add(updateStatus); footer.Controls.Add(checkUpdate); footer.Controls.Add(info); footer.Controls.Add(progress);
        player.Dock = DockStyle.Fill; player.BackColor = Color.Black;
        message.ForeColor = Color.White; message.BackColor = Color.FromArgb(26, 32, 39); message.Dock = DockStyle.Top; message.Height = 42; message.Padding = new Padding(12, 8, 0, 0); message.Text = "공식 방송사의 재생 화면을 준비하고 있습니다.";
        runtime.Text = "Microsoft WebView2 설치"; runtime.Width = 270; runtime.Height = 48; runtime.Location = new Point(30, 80); runtime.Visible = false;
        // Opens the runtime download page through the shell, in the default browser; the user then
        // presses retry.
        runtime.Click += delegate { Process.Start(new ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/#download") { UseShellExecute = true }); message.Text = "Microsoft 화면에서 Evergreen Runtime을 설치한 뒤 ‘다시 시도’를 누르세요."; };
        player.Controls.Add(runtime); player.Controls.Add(message);
        // Footer, header and sidebar are docked before the fill panel, so the header and footer
        // span the full width and the player takes the space left between them.
        Controls.Add(player); Controls.Add(sidebar); Controls.Add(header); Controls.Add(footer);
        exitFull.Text = "전체 화면 닫기 (Esc)"; exitFull.Size = new Size(180, 36); exitFull.Anchor = AnchorStyles.Top | AnchorStyles.Right; exitFull.Visible = false;
        exitFull.Click += delegate { ToggleFullscreen(); };
        Controls.Add(exitFull);
        // Keeps the exit button 12 px from the right edge and 10 px from the top.
        Resize += delegate { exitFull.Location = new Point(ClientSize.Width - exitFull.Width - 12, 10); };
        // F11 toggles either way and Esc only leaves full screen; keys pressed inside the page
        // arrive instead through the script injected in InitializeBrowser.
        KeyDown += delegate(object? sender, KeyEventArgs e) { if (e.KeyCode == Keys.F11) { ToggleFullscreen(); e.Handled = true; } if (e.KeyCode == Keys.Escape && fullScreen) { ToggleFullscreen(); e.Handled = true; } };
        Shown += async delegate {
            Program.Log("FORM-SHOWN bounds=" + Bounds);
            WindowsUpdater.ConfirmStartup(Program.Options);
            // The updater gets ReportUpdate for status and an exit action that saves preferences
            // before closing.
            updater = new WindowsUpdater(Program.Options, ReportUpdate, () => { Save(); Close(); });
            updater.Start();
            // Browser start-up runs after the updater has started, so update status can show while
            // the player loads.
            await InitializeBrowser();
        };
        FormClosing += delegate(object? sender, FormClosingEventArgs e) { Program.Log("FORM-CLOSING " + e.CloseReason); Save(); if (updater != null) updater.Dispose(); clock.Stop(); if (browser != null) browser.Dispose(); };
        clock.Interval = 1000;
        clock.Tick += async delegate {
            if (sleepAt.HasValue && DateTime.Now >= sleepAt.Value) {
                // Resetting the combo fires its handler with index 0, which also leaves sleepAt
                // null.
                sleepAt = null; sleep.SelectedIndex = 0;
                if (browser != null && ready) { loading = false; browser.CoreWebView2.Navigate("about:blank"); }
                message.Visible = true; message.Text = "취침 예약으로 재생을 종료했습니다. 채널을 선택하면 다시 볼 수 있습니다.";
            } else if (sleepAt.HasValue) { Text = "실시간 TV · 종료까지 " + Math.Ceiling((sleepAt.Value - DateTime.Now).TotalMinutes) + "분"; }
            else Text = "실시간 TV · " + Application.ProductVersion;
            // Retries the page script each second until it reports success, for pages that build
            // their player late.
            if (loading && selected != null && ready) await PresentPlayer();
        };
        clock.Start();
        RenderChannels();
    }
    /// <summary>
    /// The base handler runs first; only an activation with a non-zero WParam reaches the updater.
    /// </summary>
    protected override void WndProc(ref Message m) { base.WndProc(ref m); if (m.Msg == ActivateAppMessage && m.WParam != IntPtr.Zero && updater != null) updater.Foreground(); }
    /// <summary>
    /// A null percentage hides the bar; other values are clamped, so 140 shows as 100, and any
    /// percentage makes the footer visible again.
    /// </summary>
    private void ReportUpdate(string text, int? pct) { updateStatus.Text = text; progress.Visible = pct != null; progress.Value = Math.Max(0, Math.Min(100, pct ?? 0)); if (pct != null) footer.Visible = true; }
    private void DrawChannel(object? sender, DrawItemEventArgs e)
    {
        // Index is -1 when the list is empty.
        if (e.Index < 0) return; var channel = (Channel)list.Items[e.Index]; var highlighted = (e.State & DrawItemState.Selected) != 0;
        using (var b = new SolidBrush(highlighted ? Color.FromArgb(229, 243, 235) : Color.White)) e.Graphics.FillRectangle(b, e.Bounds);
        // Non-favourites get five spaces in place of the star prefix so names line up roughly.
        TextRenderer.DrawText(e.Graphics, (preferences.favorites.Contains(channel.id) ? "★  " : "     ") + channel.name, Font, new Rectangle(e.Bounds.Left + 8, e.Bounds.Top, e.Bounds.Width - 10, e.Bounds.Height), highlighted ? Color.FromArgb(24, 99, 75) : Color.FromArgb(36, 48, 43), TextFormatFlags.VerticalCenter);
        e.DrawFocusRectangle();
    }
    private void RenderChannels()
    {
        refreshing = true;
        // Before any channel is chosen, the channel saved from the last session is the one kept
        // selected.
        var keepId = selected == null ? preferences.lastChannel : selected.id;
        list.BeginUpdate(); list.Items.Clear();
        // An empty search matches every channel, because IndexOf with an empty string returns 0.
        foreach (var channel in channels.Where(c => (!favoritesOnly.Checked || preferences.favorites.Contains(c.id)) && c.name.IndexOf(search.Text, StringComparison.CurrentCultureIgnoreCase) >= 0)) list.Items.Add(channel);
        // The kept channel is reselected only if it survived the filter; otherwise nothing is
        // selected.
        list.SelectedItem = list.Items.Cast<Channel>().FirstOrDefault(c => c.id == keepId); list.EndUpdate(); refreshing = false; list.Invalidate(); UpdateFavorite();
    }
    private void UpdateFavorite() { favorite.Text = selected != null && preferences.favorites.Contains(selected.id) ? "★" : "☆"; }
    private async Task InitializeBrowser()
    {
        // Prevents a second concurrent start-up from building two controls when Shown and a
        // channel selection both call in.
        if (ready || initializing) return;
        initializing = true;
        try
        {
            Program.Log("WEBVIEW-RUNTIME " + CoreWebView2Environment.GetAvailableBrowserVersionString());
            // On a retry after failure, the old control is removed and disposed before a new one
            // is built.
            if (browser != null) { player.Controls.Remove(browser); browser.Dispose(); }
            browser = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.Black };
            // Keeps the status strip above the browser surface.
            player.Controls.Add(browser); browser.BringToFront(); message.BringToFront();
            // The browser profile is stored in a folder under the install directory.
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.Options.InstallDirectory, "webview-profile"));
            await browser.EnsureCoreWebView2Async(environment);
            Program.Log("WEBVIEW-READY"); ready = true; runtime.Visible = false;
            browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            browser.CoreWebView2.Settings.AreDevToolsEnabled = false; browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
            browser.NavigationStarting += delegate (object? s, CoreWebView2NavigationStartingEventArgs e) {
                Uri? target;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out target) && target.Scheme == Uri.UriSchemeHttp) {
                    e.Cancel = true; var secure = new UriBuilder(target) { Scheme = Uri.UriSchemeHttps, Port = 443 }.Uri.AbsoluteUri;
                    // The same upgrade arriving again means the server keeps sending the page back
                    // to http, so loading stops with an error in place of looping.
                    if (upgradedNavigation == secure) { loading = false; message.Visible = true; message.Text = "공식 방송사의 보안 연결을 열지 못했습니다. 다시 시도해 주세요."; Program.Log("HTTPS-REDIRECT-LOOP " + new Uri(secure).GetLeftPart(UriPartial.Path)); return; }
                    upgradedNavigation = secure;
                    Program.Log("HTTPS-UPGRADE " + new Uri(secure).GetLeftPart(UriPartial.Path));
                    // Queued with BeginInvoke so the new navigation starts after this cancelled
                    // one's handler returns.
                    BeginInvoke(new Action(() => { if (ready) browser.CoreWebView2.Navigate(secure); }));
                    return;
                }
                // Any other scheme, or an invalid address, is cancelled; about:blank passes so the
                // sleep timer can blank the view. The log keeps scheme, host and path but no
                // query.
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out target) || (target.Scheme != Uri.UriSchemeHttps && e.Uri != "about:blank")) { Program.Log("NAV-BLOCK " + e.NavigationId + " " + (target == null ? "invalid" : target.Scheme + ":" + target.Host + target.AbsolutePath)); e.Cancel = true; return; }
                // The blank page is not a channel load, so it leaves the sleep message in place.
                if (e.Uri == "about:blank") return;
                latestNavigationId = e.NavigationId; message.Visible = true; message.Text = "공식 방송 화면을 불러오는 중…"; loading = true; Program.Log("NAV-START " + new Uri(e.Uri).GetLeftPart(UriPartial.Path));
            };
            // Cancellations are ignored, including the http navigations cancelled above; a success
            // hands off to PresentPlayer.
            browser.NavigationCompleted += async delegate (object? s, CoreWebView2NavigationCompletedEventArgs e) { Program.Log("NAV-END " + e.NavigationId + " latest=" + latestNavigationId + " " + e.IsSuccess + " " + e.WebErrorStatus); if (e.NavigationId != latestNavigationId || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return; if (!e.IsSuccess) { loading = false; message.Visible = true; message.Text = "방송 화면을 열지 못했습니다 · " + e.WebErrorStatus + " · 다시 시도를 눌러 주세요."; } else await PresentPlayer(); };
            // Injected into every document and registered in the capture phase: trusted F11 and
            // Escape presses are posted to the host, and the page's default F11 action is
            // prevented.
            await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("addEventListener('keydown',function(e){if(e.isTrusted&&(e.key==='F11'||e.key==='Escape')){chrome.webview.postMessage(e.key==='F11'?'gj-fullscreen':'gj-escape');if(e.key==='F11')e.preventDefault();}},true);");
            browser.CoreWebView2.WebMessageReceived += delegate(object? s, CoreWebView2WebMessageReceivedEventArgs e) { try { HandleWebCommand(e.TryGetWebMessageAsString()); } catch (Exception exception) { Program.Log("IGNORED-WEBMESSAGE " + exception.GetType().Name); } };
            // Pop-ups never open windows: https targets load in this view and all others are
            // dropped.
            browser.CoreWebView2.NewWindowRequested += delegate(object? s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; Uri? target; if (Uri.TryCreate(e.Uri, UriKind.Absolute, out target) && target.Scheme == Uri.UriSchemeHttps) browser.CoreWebView2.Navigate(e.Uri); };
            // Only entering page full screen is mirrored; leaving it does not exit the app's full
            // screen.
            browser.CoreWebView2.ContainsFullScreenElementChanged += delegate { if (browser.CoreWebView2.ContainsFullScreenElement && !fullScreen) ToggleFullscreen(); };
            // Clearing ready makes the next SelectChannel rebuild the browser through
            // InitializeBrowser.
            browser.CoreWebView2.ProcessFailed += delegate(object? s, CoreWebView2ProcessFailedEventArgs e) { Program.Log("WEBVIEW-PROCESS-FAILED " + e.ProcessFailedKind); ready = false; loading = false; message.Visible = true; message.Text = "재생기를 다시 열어야 합니다. ‘다시 시도’를 눌러 주세요."; };
            // Falls back from the current selection to the saved channel, then to the first
            // catalog entry.
            var initial = selected ?? channels.FirstOrDefault(c => c.id == preferences.lastChannel) ?? channels[0];
            await SelectChannel(initial);
        }
        catch (WebView2RuntimeNotFoundException exception) { Program.Log("WEBVIEW-MISSING " + exception); ready = false; runtime.Visible = true; runtime.BringToFront(); message.Visible = true; message.Text = "재생에 필요한 Microsoft WebView2 Runtime이 없습니다."; }
        catch (Exception exception) { Program.Log("WEBVIEW-INIT-FAIL " + exception); ready = false; message.Visible = true; message.Text = "재생기를 열지 못했습니다 · " + exception.Message; }
        finally { initializing = false; }
    }
    private async Task SelectChannel(Channel channel)
    {
        // The choice is saved even before the browser is ready; start-up then reads it back from
        // selected.
        upgradedNavigation = ""; selected = channel; preferences.lastChannel = channel.id; current.Text = channel.name; UpdateFavorite(); Save();
        if (!ready) { await InitializeBrowser(); return; }
        message.Visible = true; message.Text = channel.name + " 공식 화면을 불러오는 중…"; loading = true;
        var destination = channel.player_url;
        // For one host, a mobile path is swapped for its desktop page, for example
        // ".../m/index.html" to ".../index.html"; new Uri throws on an invalid address.
        if (new Uri(destination).Host == "onair.kbs.co.kr")
            destination = destination.Replace("/m/index.html", "/index.html");
        browser!.CoreWebView2.Navigate(destination);
    }
    private async Task PresentPlayer()
    {
        if (!ready || browser == null || selected == null) return;
        // The selector comes only from the bundled channel catalog;
        // no remote web or IPC input can change it.
        var serializer = new JavaScriptSerializer();
        // The trimmed script text is followed by a call with the selector and frame as JSON
        // strings, for example ("#p",""), so the resource must evaluate to a function.
        var script = Program.ResourceText("TV.Presentation.js").Trim()
            + "(" + serializer.Serialize(selected.player_selector) + "," +
            serializer.Serialize(selected.player_frame ?? "") + ")";
        try {
            var value = await browser.ExecuteScriptAsync(script);
            // ExecuteScriptAsync returns JSON, so only a boolean true matches; a string "true"
            // would come back quoted.
            if (value == "true") { loading = false; message.Visible = false; }
            else {
                // loading stays true here, so the clock retries the script each second.
                message.Visible = true;
                message.Text = "재생 버튼·로그인은 공식 방송 화면에서 진행해 주세요. 화면이 멈추면 다시 시도하세요.";
            }
        } catch (Exception exception) { Program.Log("PRESENT-FAIL " + exception.GetType().Name + " " + exception.Message); }
    }
    private void HandleWebCommand(string? command)
    {
        // F11 from the page always toggles, while Escape only leaves full screen; BeginInvoke runs
        // the toggle after the message handler returns.
        if (command == "gj-fullscreen" || (command == "gj-escape" && fullScreen))
            BeginInvoke(new Action(ToggleFullscreen));
    }
    /// <summary>
    /// Size is recorded only outside full screen, so screen-sized bounds are not saved. The file is
    /// written beside the target and swapped in with File.Replace, or moved into place on the first
    /// save; only IOException is caught.
    /// </summary>
    private void Save() { if (!fullScreen) { preferences.width = Width; preferences.height = Height; } try { Directory.CreateDirectory(Program.Options.InstallDirectory); string next = settings + ".new"; File.WriteAllText(next, new JavaScriptSerializer().Serialize(preferences)); if (File.Exists(settings)) File.Replace(next, settings, null); else File.Move(next, settings); } catch (IOException) { } }
    private void ToggleFullscreen()
    {
        fullScreen = !fullScreen;
        // The state is set to Normal before the bounds change, because a maximized window would
        // not take the monitor-sized Bounds.
        if (fullScreen) { oldBorder = FormBorderStyle; oldBounds = Bounds; oldState = WindowState; WindowState = FormWindowState.Normal; FormBorderStyle = FormBorderStyle.None; Bounds = Screen.FromControl(this).Bounds; }
        else { FormBorderStyle = oldBorder; WindowState = FormWindowState.Normal; Bounds = oldBounds; WindowState = oldState; }
        // Side panels are hidden and the exit button is placed at the top right for the new client
        // size.
        sidebar.Visible = !fullScreen; header.Visible = !fullScreen; footer.Visible = !fullScreen; exitFull.Visible = fullScreen; exitFull.Location = new Point(ClientSize.Width - exitFull.Width - 12, 10); exitFull.BringToFront();
    }
}
