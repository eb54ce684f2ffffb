/*
 * Shared by the tests: temporary install roots under TEMP, message pumping for the form and the
 * updater, starting the built program (through mono off Windows), a tiny old release file, and the
 * update-server stand-in on localhost:443 for the whole run.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Jallalia.Windows;
using Microsoft.CSharp;
using NUnit.Framework;

namespace Jallalia.Tests
{
    [SetUpFixture]
    public sealed class Support
    {
        public static readonly string Program = Path.Combine(TestContext.CurrentContext.TestDirectory, "JallaliaLiveTV.exe");
        public const string ManifestUrl = "https://localhost/live-tv/windows/latest.json";
        static readonly string Stubs = Path.GetFullPath(Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../../stubs"));
        static Process server;

        /// <summary>Serves the built program as 1.0.0 on https://localhost and trusts its certificate.</summary>
        [OneTimeSetUp]
        public void StartServer() {
            server = Serve("1.0.0", 443);
            // Twice: an older localhost certificate shares the store's file name, and the first pass removes it after adding.
            for (int pass = 0; pass < 2; pass++) {
                Process.Start("cert-sync", "--quiet --user " + Path.Combine(Stubs, "update-server/server-localhost.crt")).WaitForExit();
            }
        }

        [OneTimeTearDown]
        public void StopServer() { server.Kill(); }

        public static Process Serve(string version, int port) {
            var start = new ProcessStartInfo("python3", $"{Stubs}/update-server/server.py {Program} {version} --host localhost --port {port}") { UseShellExecute = false, RedirectStandardOutput = true };
            var process = Process.Start(start);
            process.StandardOutput.ReadLine();
            return process;
        }

        public static ReleaseManifest Manifest(string url = ManifestUrl) {
            using (var client = new HttpClient()) { return new JavaScriptSerializer().Deserialize<ReleaseManifest>(client.GetStringAsync(url).Result); }
        }

        public static string Root() {
            string qa = Path.Combine(Path.GetTempPath(), "livetv-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(qa, "LiveTV"));
            return qa;
        }

        public static WindowsUpdateOptions Options(string qa) {
            return new WindowsUpdateOptions { Title = "실시간 TV", InstallDirectory = Path.Combine(qa, "LiveTV"), ExecutableName = "JallaliaLiveTV.exe", ManifestUrl = ManifestUrl, CurrentVersion = new Version(1, 0, 0) };
        }

        public static bool Pump(Func<bool> until, int seconds = 20) {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!until()) { if (DateTime.UtcNow > deadline) { return false; } Application.DoEvents(); Thread.Sleep(20); }
            return true;
        }

        public static string Log(string qa) {
            try { return File.ReadAllText(Path.Combine(qa, "LiveTV", "diagnostics.log")); } catch (IOException) { return ""; }
        }

        /// <summary>Runs an exe as the program is run here: directly on Windows, through mono elsewhere.</summary>
        public static Process Start(string exe, string arguments, string qa, bool display = true) {
            bool mono = Type.GetType("Mono.Runtime") != null;
            var start = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + arguments) { UseShellExecute = false };
            start.EnvironmentVariables["GJ_WINDOWS_QA_ROOT"] = qa;
            if (!display) { start.EnvironmentVariables.Remove("DISPLAY"); }
            return Process.Start(start);
        }

        /// <summary>Ends every program process started under this QA root.</summary>
        public static void Stop(string qa) { Process.Start("pkill", "-f " + qa).WaitForExit(); }

        /// <summary>A release file that only carries a file version and exits at once.</summary>
        public static void OldRelease(string path, string version) {
            var parameters = new CompilerParameters { GenerateExecutable = true, OutputAssembly = path };
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, "[assembly: System.Reflection.AssemblyFileVersion(\"" + version + "\")] class P { static void Main() { } }");
            Assert.That(result.Errors.HasErrors, Is.False);
        }

        public static T Field<T>(object owner, string name) {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        public static void Set(object owner, string name, object value) {
            owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(owner, value);
        }
    }
}
