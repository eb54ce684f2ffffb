/*
 * Starts the TV viewer. Main picks an install root (a per-user folder, or a QA folder that must
 * sit under TEMP) and builds the shared Options that Log and the updater read. It lets the updater
 * handle update arguments or installation before anything else. Only then does it take a per-root
 * mutex, unpack the embedded WebView2 libraries into lib, point native and managed loading at that
 * folder, add a Start-menu shortcut and open TvForm. A --self-test argument instead checks the
 * embedded channel catalog and a preferences round trip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Jallalia.Windows;
using Microsoft.Web.WebView2.Core;

namespace Jallalia.TV {
    internal static class Program {
        /// <summary>
        /// Main sets this once before any logging; Log, CreateShortcut and SelfTest all read it, so
        /// none of them may run before Main assigns it.
        /// </summary>
        internal static WindowsUpdateOptions Options;
        /// <summary>
        /// Serializes appends so that log lines from the UI thread and from the unhandled-exception
        /// handler do not interleave.
        /// </summary>
        private static readonly object logLock = new object();
        /// <summary>
        /// Adds lib to the native DLL search path so that WebView2Loader.dll can be found; it is
        /// not a managed assembly, so AssemblyResolve never sees it.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern bool SetDllDirectory(string path);

        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        internal static void Log(string text) {
            // Logging must never break the user-visible path.
            try {
                lock (logLock) {
                    // The directory is created on every call because the first START line is
                    // written before installation may have created it.
                    Directory.CreateDirectory(Options.InstallDirectory);
                    File.AppendAllText(Path.Combine(Options.InstallDirectory, "diagnostics.log"),
                        DateTime.UtcNow.ToString("o") + " " + text + Environment.NewLine);
                }
            }
            catch (Exception) { }
        }

        [STAThread]
        static void Main(string[] args) {
            string qa = Environment.GetEnvironmentVariable("GJ_WINDOWS_QA_ROOT");
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jallalia", "LiveTV");
            if (!String.IsNullOrEmpty(qa)) {
                qa = Path.GetFullPath(qa);
                // Both paths are normalized first, so a relative or dotted value is judged by
                // where it really points; e.g. %TEMP%\run1 gives root %TEMP%\run1\LiveTV, while a
                // path outside TEMP aborts before Options exists.
                if (!qa.StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("QA root must be under TEMP.");
                root = Path.Combine(qa, "LiveTV");
            }
            Options = new WindowsUpdateOptions {
                Title = "실시간 TV",
                InstallDirectory = root,
                ExecutableName = "JallaliaLiveTV.exe",
                ManifestUrl = "https://downloads.example/live-tv/windows/latest.json",
                CurrentVersion = Version.Parse(Application.ProductVersion)
            };
            // Must follow the Options assignment, because Log writes under
            // Options.InstallDirectory.
            Log("START " + Application.ProductVersion + " args=" + String.Join(" ", args));
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (sender, e) => Log("UI-EXCEPTION " + e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => Log("FATAL " + e.ExceptionObject);
            // This is checked before the self-test and the install; when the updater reports that
            // it handled the arguments, this process ends here.
            if (WindowsUpdater.HandleApplyUpdate(Options, args)) return;
            if (args.Length == 1 && args[0] == "--self-test") { SelfTest.Run(); return; }
            try {
                if (WindowsUpdater.InstallIfNeeded(Options)) return;
            } catch (Exception ex) {
                MessageBox.Show("앱을 설치하지 못했습니다.\n" + ex.Message, Options.Title);
                return;
            }
            bool createdNew;
            // The name includes the hash of the QA root, so each QA root string gets a
            // single-instance lock separate from a normal run; a second copy with the same name
            // logs and exits.
            using (var mutex = new Mutex(true, "Local\\JallaliaLiveTV" + (qa ?? "").GetHashCode(), out createdNew)) {
                if (!createdNew) { Log("EXIT existing QA/app mutex"); return; }
                SetProcessDPIAware();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                try {
                    string libraries = Path.Combine(root, "lib");
                    Directory.CreateDirectory(libraries);
                    var resources = new[] {
                        new[] { "TV.Core.dll", "Microsoft.Web.WebView2.Core.dll" },
                        new[] { "TV.WinForms.dll", "Microsoft.Web.WebView2.WinForms.dll" },
                        new[] { "TV.Loader.dll", "WebView2Loader.dll" }
                    };
                    foreach (var resource in resources) {
                        string dependency = Path.Combine(libraries, resource[1]);
                        byte[] bytes = ResourceBytes(resource[0]);
                        // A library is rewritten only when it is missing or differs byte for byte
                        // from the embedded copy, so an unchanged file is left alone on later
                        // starts.
                        if (!File.Exists(dependency) || !File.ReadAllBytes(dependency).SequenceEqual(bytes))
                            File.WriteAllBytes(dependency, bytes);
                    }
                    File.WriteAllText(Path.Combine(root, "THIRD-PARTY-NOTICES.txt"), ResourceText("TV.Notices.txt"));
                    SetDllDirectory(libraries);
                    // Answers only for the two managed WebView2 assemblies and returns null for
                    // anything else, so normal resolution failure proceeds.
                    AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => {
                        string name = new AssemblyName(e.Name).Name;
                        if (name == "Microsoft.Web.WebView2.Core" || name == "Microsoft.Web.WebView2.WinForms")
                            return Assembly.LoadFrom(Path.Combine(libraries, name + ".dll"));
                        return null;
                    };
                    CreateShortcut();
                    Run();
                }
                catch (Exception ex) {
                    Log("MAIN-FAILURE " + ex);
                    MessageBox.Show("실시간 TV를 열지 못했습니다.\n" + ex.Message, Options.Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        // Deliberately in a separate method so .NET 4.8 can JIT this method only
        // after the WebView2 assembly resolver above has been installed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Run() { Application.Run(new TvForm()); }

        internal static byte[] ResourceBytes(string name) {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (var memory = new MemoryStream()) {
                // A missing resource yields a null stream, which is reported as
                // FileNotFoundException carrying the resource name; the using statement accepts
                // the null.
                if (stream == null) throw new FileNotFoundException(name);
                stream.CopyTo(memory); return memory.ToArray();
            }
        }

        /// <summary>
        /// Strips a leading U+FEFF, because GetString keeps a BOM that would otherwise reach the
        /// JSON parser or the notices file.
        /// </summary>
        internal static string ResourceText(string name) { return Encoding.UTF8.GetString(ResourceBytes(name)).TrimStart('\uFEFF'); }

        static void CreateShortcut() {
            // Skipped whenever the QA variable exists at all, even when empty, so test runs leave
            // the Start menu untouched.
            if (Environment.GetEnvironmentVariable("GJ_WINDOWS_QA_ROOT") != null) return;
            // Shortcut errors such as COM failures derive from SystemException and are swallowed,
            // so the viewer still opens.
            try {
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(shellType);
                string link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "실시간 TV.lnk");
                object shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { link });
                Type shortcutType = shortcut.GetType();
                shortcutType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { Options.InstalledPath });
                shortcutType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { Options.InstallDirectory });
                shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
                Marshal.FinalReleaseComObject(shortcut);
                Marshal.FinalReleaseComObject(shell);
            } catch (SystemException) { }
        }
    }
    /// <summary>
    /// Property names are lowercase to match the catalog's JSON keys for JavaScriptSerializer;
    /// ToString returns name, so a channel converts to its display name.
    /// </summary>
    public sealed class Channel {
        public string id { get; set; }
        public string name { get; set; }
        public string player_url { get; set; }
        public string player_selector { get; set; }
        public string player_frame { get; set; }
        public override string ToString() { return name; }
    }
    /// <summary>
    /// JavaScriptSerializer reads and writes these public fields; a value absent from the JSON
    /// keeps its default here, e.g. a 1120x740 window and kbs1.
    /// </summary>
    public sealed class TvPreferences {
        public string lastChannel = "kbs1";
        public List<string> favorites = new List<string>();
        public int width = 1120, height = 740;
    }
    static class SelfTest {
        public static void Run() {
            var list = new JavaScriptSerializer().Deserialize<List<Channel>>(Program.ResourceText("TV.Channels.json"));
            // The catalog passes only with exactly 10 entries, 10 distinct ids and every
            // player_url using https; a url that Uri cannot parse throws rather than failing the
            // check.
            if (list.Count != 10 || list.Select(c => c.id).Distinct().Count() != 10 ||
                list.Any(c => new Uri(c.player_url).Scheme != "https")) throw new Exception("Channel catalog failed.");
            var preferences = new TvPreferences { lastChannel = "ytn" };
            preferences.favorites.Add("kbs1");
            var serializer = new JavaScriptSerializer();
            // Serializing and then deserializing checks that a changed lastChannel and one
            // favorite survive the JSON trip.
            var loaded = serializer.Deserialize<TvPreferences>(serializer.Serialize(preferences));
            if (loaded.lastChannel != "ytn" || loaded.favorites[0] != "kbs1") throw new Exception("Preferences roundtrip failed.");
            string result = Path.Combine(Program.Options.InstallDirectory, "self-test.json");
            Directory.CreateDirectory(Program.Options.InstallDirectory);
            // Reached only when every check has passed, since each failure throws first; the
            // summary written here is fixed text.
            File.WriteAllText(result, "{\"channels\":10,\"uniqueHttps\":true,\"preferencesPreserved\":true}");
        }
    }
}
