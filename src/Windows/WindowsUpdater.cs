/*
 * Keeps the program current by fetching a small JSON release manifest over HTTPS, downloading the
 * newer executable into the install folder and checking its size, SHA-256 hash, RSA signature and
 * file version. After verification the download is started as a separate process with the apply
 * argument and this process id. That process, in HandleApplyUpdate, waits for this one to exit,
 * verifies again and swaps the installed executable while keeping a .previous backup. It then
 * waits for the marker written by ConfirmStartup and restores the backup if the marker does not
 * appear. The two processes coordinate only through files in InstallDirectory: receipt, ready
 * marker, failure marker and error log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Jallalia.Windows
{
    /// <summary>Small signed-manifest self-updater. The new executable is verified twice before replacement.</summary>
    public sealed class WindowsUpdater : IDisposable
    {
        /// <summary>
        /// Throttle in seconds, applied only when a check is neither forced nor a launch check.
        /// </summary>
        private const int SecondsBetweenAutomaticChecks = 60;
        private readonly WindowsUpdateOptions options;
        private readonly SynchronizationContext context;
        /// <summary>
        /// Status callback; Report posts it to the captured context, but ApplyPending calls it
        /// directly on the calling thread.
        /// </summary>
        private readonly Action<string, int?> status;
        /// <summary>
        /// Run right after the apply process starts; that process waits up to 30 seconds for this
        /// one to exit.
        /// </summary>
        private readonly Action beforeApply;
        /// <summary>
        /// 0 or 1, swapped with Interlocked so a check started while another runs returns at once.
        /// </summary>
        private int busy;
        /// <summary>
        /// Stopwatch timestamp of the last check that got past the gates.
        /// </summary>
        private long? lastCheck;
        private bool disposed;
        /// <summary>
        /// Path of a verified download that has not been applied yet; it is written on a
        /// thread-pool continuation and read on the context thread. While set, only launch checks
        /// proceed.
        /// </summary>
        private volatile string pendingDownload;

        public WindowsUpdater(WindowsUpdateOptions options, Action<string, int?> report, Action saveAndClose) {
            this.options = options;
            status = report;
            beforeApply = saveAndClose;
            // The context is captured at construction, so create the updater on the UI thread for
            // status callbacks to land there.
            context = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        }

        public void Start() { Report("새 버전 확인 중…", null); Check(false); }
        public void CheckOnLaunch() { Check(false, true); }
        public void Foreground() { Check(false); }
        /// <summary>
        /// Disposed is tested both before posting and on delivery, so a status queued before
        /// Dispose is dropped.
        /// </summary>
        private void Report(string message, int? percent) {
            if (disposed) { return; }
            context.Post(delegate { if (!disposed) { status(message, percent); } }, null);
        }

        public void Check(bool force) { Check(force, false); }
        /// <summary>
        /// Async void, so every exception is caught below. The busy flag is taken before the try,
        /// and the finally frees it on every return path.
        /// </summary>
        private async void Check(bool force, bool onLaunch) {
            if (disposed || Interlocked.Exchange(ref busy, 1) != 0) { return; }
            try {
                if (!onLaunch && pendingDownload != null) { return; }
                long now = Stopwatch.GetTimestamp();
                // Stopwatch.Frequency is ticks per second, so the limit is 60 seconds; a
                // Foreground call 30 seconds after the last check returns without any request.
                if (!force && !onLaunch && lastCheck.HasValue && now - lastCheck.Value < SecondsBetweenAutomaticChecks * Stopwatch.Frequency) { return; }
                lastCheck = now;
                // ORs TLS 1.2 into the process-wide protocol set without removing the others.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // With redirects off, a 3xx response fails EnsureSuccessStatusCode, so both files
                // come only from the exact URLs requested.
                using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
                using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(90) }) {
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("Jallalia-Windows/1");
                    client.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                    if (force || onLaunch) { Report("새 버전 확인 중…", null); }
                    var metadata = await client.GetAsync(options.ManifestUrl).ConfigureAwait(false);
                    string manifest;
                    using (metadata) {
                        metadata.EnsureSuccessStatusCode();
                        var metadataSize = metadata.Content.Headers.ContentLength;
                        // The header may be absent, in which case a null compares false; the read
                        // text is therefore checked again, by characters.
                        if (metadataSize > 65536) { throw new InvalidDataException("배포 정보가 너무 큽니다."); }
                        manifest = await metadata.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (manifest.Length > 65536) { throw new InvalidDataException("배포 정보가 너무 큽니다."); }
                    }
                    var release = new JavaScriptSerializer().Deserialize<ReleaseManifest>(manifest);
                    ValidateManifest(options, release);
                    // Equal or older versions count as current; ToString(3) prints
                    // Major.Minor.Build.
                    if (Version.Parse(release.versionName) <= options.CurrentVersion) { Report("최신 버전 · " + options.CurrentVersion.ToString(3), 100); return; }
                    string failureMarker = Path.Combine(options.InstallDirectory, "update-failed-code.txt");
                    // A rollback writes the failed version code into this marker, so automatic
                    // checks skip that version until a forced check ignores the marker.
                    if (!force && File.Exists(failureMarker) && File.ReadAllText(failureMarker).Trim() == release.versionCode.ToString()) {
                        Report("새 버전 시작에 실패해 기존 버전으로 복구했습니다. 업데이트 확인으로 다시 시도하세요.", null); return;
                    }
                    Directory.CreateDirectory(options.InstallDirectory);
                    // The name is keyed by versionCode, and HandleApplyUpdate rebuilds the same
                    // path from the receipt and requires the running executable to match it.
                    string final = Path.Combine(options.InstallDirectory, "update-" + release.versionCode + ".exe");
                    string partial = final + ".partial";
                    Report("새 버전 " + release.versionName + " 다운로드 중…", 0);
                    try {
                        using (var file = await client.GetAsync(release.url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false)) {
                            file.EnsureSuccessStatusCode();
                            // Content-Length is compared early when sent, and the running total
                            // below also enforces the size when it is not.
                            if (file.Content.Headers.ContentLength.HasValue && file.Content.Headers.ContentLength.Value != release.size) { throw new InvalidDataException("파일 크기가 다릅니다."); }
                            using (var input = await file.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true)) {
                                var buffer = new byte[65536];
                                long written = 0; int read;
                                int lastPercent = -1;
                                while ((read = await input.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0) {
                                    written += read; if (written > release.size) { throw new InvalidDataException("파일 크기가 다릅니다."); }
                                    await output.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                                    // 100L keeps the math in long; with a size of 2,000,000 bytes,
                                    // 1,000,000 written gives 50. Reporting only on change gives
                                    // at most 101 progress reports.
                                    int percent = (int)(100L * written / release.size);
                                    if (percent != lastPercent) { Report("업데이트 다운로드 " + percent + "%", percent); lastPercent = percent; }
                                }
                                if (written != release.size) { throw new InvalidDataException("다운로드가 끝나지 않았습니다."); }
                                // Flushes through to disk before the file is hashed and renamed.
                                output.Flush(true);
                            }
                        }
                        Report("파일 해시·서명·버전 확인 중…", 100);
                        VerifyRelease(options, release, partial);
                        // File.Move fails if the target exists, so a leftover file from an earlier
                        // attempt is removed first.
                        if (File.Exists(final)) { File.Delete(final); }
                        File.Move(partial, final);
                        // The receipt is the manifest the apply process reads back, because it
                        // receives only the parent id on its command line.
                        File.WriteAllText(Path.Combine(options.InstallDirectory, "update-receipt.json"), new JavaScriptSerializer().Serialize(release), Encoding.UTF8);
                        pendingDownload = final;
                        // Posted so that ApplyPending, and the status call inside it, run on the
                        // context thread.
                        context.Post(delegate { ApplyPending(); }, null);
                    } finally {
                        // Removes the partial file after any failure; after a successful move it
                        // no longer exists.
                        try { if (File.Exists(partial)) { File.Delete(partial); } } catch (IOException) { }
                    }
                }
            } catch (Exception error) {
                Report("업데이트 확인·다운로드 실패 · 다시 시도: " + error.Message, null);
            } finally {
                Interlocked.Exchange(ref busy, 0);
            }
        }

        /// <summary>
        /// When CanApplyNow says no, pendingDownload stays set, so a later call can apply it.
        /// Otherwise the field is cleared before the launch, so after a failure the next check
        /// downloads again.
        /// </summary>
        public void ApplyPending() {
            if (disposed || pendingDownload == null) { return; }
            if (options.CanApplyNow != null && !options.CanApplyNow()) { status("작업이 끝나면 업데이트를 적용합니다.", null); return; }
            string file = pendingDownload;
            pendingDownload = null;
            try {
                status("검증 완료 · 설정을 보존하고 다시 여는 중…", 100);
                // The current process id lets the started copy wait for this process to exit
                // before replacing the installed file.
                var startInfo = new ProcessStartInfo(file, "--gj-apply-update " + Process.GetCurrentProcess().Id) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = options.InstallDirectory };
                Process.Start(startInfo);
                beforeApply();
            } catch (Exception error) {
                status("적용 실패 · 업데이트 확인으로 다시 시도하세요. " + error.Message, null);
            }
        }

        /// <summary>
        /// 2.3.7 gives 20307; a two-part version has Build -1, which counts as 0; checked
        /// arithmetic throws OverflowException on overflow.
        /// </summary>
        public static int VersionCode(Version v) { return checked(v.Major * 10000 + v.Minor * 100 + Math.Max(0, v.Build)); }

        public static void ValidateManifest(WindowsUpdateOptions options, ReleaseManifest release) {
            if (release == null) { throw new InvalidDataException("배포 정보가 없습니다."); }
            // The rules require Major of at least 1, Minor of at most 99, and Build from 0 to 99,
            // so at least three parts are needed. Revision must be absent or 0, and versionCode
            // must equal VersionCode of the name.
            Version v; if (!Version.TryParse(release.versionName, out v) || v.Build < 0 || v.Revision > 0 || v.Major < 1 || v.Minor > 99 || v.Build > 99 || VersionCode(v) != release.versionCode) { throw new InvalidDataException("버전 정보가 다릅니다."); }
            Uri manifest = new Uri(options.ManifestUrl), result;
            string releaseDirectory = manifest.GetLeftPart(UriPartial.Path);
            releaseDirectory = releaseDirectory.Substring(0, releaseDirectory.LastIndexOf('/') + 1);
            // The URL must be HTTPS on port 443 to the manifest's host, with no user info, query
            // or fragment, an .exe path and no ".." or "%".
            if (!Uri.TryCreate(release.url, UriKind.Absolute, out result) || result.Scheme != "https" || result.Host != manifest.Host || result.Port != 443 || result.UserInfo.Length > 0 || result.Query.Length > 0 || result.Fragment.Length > 0 || !result.AbsoluteUri.StartsWith(releaseDirectory, StringComparison.Ordinal) || !result.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || result.AbsolutePath.Contains("..") || result.AbsolutePath.Contains("%")) { throw new InvalidDataException("허용되지 않은 다운로드 주소입니다."); }
            // The size must be between 1 KiB and 128 MiB, the hash must be 64 characters, and the
            // signature must be present and at most 1024 characters.
            if (release.size < 1024 || release.size > 134217728 || release.sha256 == null || release.sha256.Length != 64 || release.signature == null || release.signature.Length > 1024) { throw new InvalidDataException("파일 검증 정보가 잘못되었습니다."); }
        }

        /// <summary>
        /// Runs on the partial download, on the running update executable and on the copied .new
        /// file, each time in the order size, hash, signature, then file version.
        /// </summary>
        public static void VerifyRelease(WindowsUpdateOptions options, ReleaseManifest release, string file) {
            ValidateManifest(options, release);
            if (new FileInfo(file).Length != release.size) { throw new InvalidDataException("파일 크기가 다릅니다."); }
            byte[] hash; using (var input = File.OpenRead(file)) using (var sha = SHA256.Create()) { hash = sha.ComputeHash(input); }
            // BitConverter gives "AB-CD-…", so the manifest hash must be lowercase hex with no
            // separators.
            string actual = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            if (!String.Equals(actual, release.sha256, StringComparison.Ordinal)) { throw new CryptographicException("SHA-256 검증 실패"); }
            // The signature is Base64 over the already computed SHA-256 hash, and PersistKeyInCsp
            // false keeps the imported public key out of the key store.
            using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(options.PublicKeyXml); if (!rsa.VerifyHash(hash, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(release.signature))) { throw new CryptographicException("서명 검증 실패"); } }
            var version = FileVersionInfo.GetVersionInfo(file); Version actualVersion; if (!Version.TryParse(version.FileVersion, out actualVersion) || VersionCode(actualVersion) != release.versionCode) { throw new InvalidDataException("실행 파일 버전이 다릅니다."); }
        }

        /// <summary>
        /// Returns false only when the arguments are not the apply form; any failure after that is
        /// logged and still returns true.
        /// </summary>
        public static bool HandleApplyUpdate(WindowsUpdateOptions options, string[] args) {
            if (args.Length != 2 || args[0] != "--gj-apply-update") { return false; }
            int parent;
            try {
                if (!int.TryParse(args[1], out parent) || parent <= 0) { throw new InvalidDataException("이전 앱을 찾을 수 없습니다."); }
                string source = Application.ExecutablePath;
                var release = new JavaScriptSerializer().Deserialize<ReleaseManifest>(File.ReadAllText(Path.Combine(options.InstallDirectory, "update-receipt.json")));
                string expected = Path.Combine(options.InstallDirectory, "update-" + release.versionCode + ".exe");
                if (!String.Equals(Path.GetFullPath(source), Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase)) { throw new InvalidDataException("업데이트 위치가 다릅니다."); }
                VerifyRelease(options, release, source);
                // An ArgumentException from GetProcessById means the old process is already gone;
                // a timeout after 30 seconds propagates to the outer handler. HasExited is
                // polled because Mono cannot wait on a process that it did not start.
                try { using (var previous = Process.GetProcessById(parent)) { if (!SpinWait.SpinUntil(() => previous.HasExited, 30000)) { throw new TimeoutException("기존 앱이 종료되지 않았습니다."); } } } catch (ArgumentException) { }
                string next = options.InstalledPath + ".new", backup = options.InstalledPath + ".previous";
                // The file is copied beside the installed path and verified once more before the
                // swap.
                File.Copy(source, next, true);
                VerifyRelease(options, release, next);
                // File.Replace keeps the old executable as .previous; on a first install there is
                // no backup to restore.
                if (File.Exists(options.InstalledPath)) { File.Replace(next, options.InstalledPath, backup, true); } else { File.Move(next, options.InstalledPath); }
                string readyMarker = Path.Combine(options.InstallDirectory, "startup-ready.txt");
                // Deleting the old marker ensures that only a marker written by this start can
                // count as ready.
                if (File.Exists(readyMarker)) { File.Delete(readyMarker); }
                try {
                    using (var replacement = Process.Start(new ProcessStartInfo(options.InstalledPath, "--updated") { UseShellExecute = false, WorkingDirectory = options.InstallDirectory })) {
                        bool ready = false;
                        DateTime deadline = DateTime.UtcNow.AddSeconds(20);
                        // Polls every 200 ms for up to 20 seconds until the marker holds this
                        // release's code. An exit with code 0 does not end the wait early.
                        while (DateTime.UtcNow < deadline) {
                            try { if (File.Exists(readyMarker) && File.ReadAllText(readyMarker).Trim() == release.versionCode.ToString()) { ready = true; break; } } catch (IOException) { }
                            if (replacement.HasExited && replacement.ExitCode != 0) { break; }
                            Thread.Sleep(200);
                        }
                        // On timeout the new process is killed and given 5 seconds to exit before
                        // the failure is thrown.
                        if (!ready) { string detail = replacement.HasExited ? " (종료 코드 " + replacement.ExitCode + ")" : " (시작 확인 시간 초과)"; if (!replacement.HasExited) { replacement.Kill(); replacement.WaitForExit(5000); } throw new InvalidOperationException("새 버전이 시작을 확인하지 못했습니다." + detail); }
                    }
                } catch {
                    // Any failure in the start and wait step marks the version as failed. The
                    // backup, if one exists, is restored and started with the rolled-back
                    // argument, then the error is rethrown to be logged.
                    File.WriteAllText(Path.Combine(options.InstallDirectory, "update-failed-code.txt"), release.versionCode.ToString());
                    if (File.Exists(backup)) { File.Copy(backup, options.InstalledPath, true); Process.Start(new ProcessStartInfo(options.InstalledPath, "--update-rolled-back") { UseShellExecute = false, WorkingDirectory = options.InstallDirectory }); }
                    throw;
                }
            } catch (Exception error) {
                // The full exception is kept in update-error.txt; an IOException while writing it
                // is ignored.
                try { File.WriteAllText(Path.Combine(options.InstallDirectory, "update-error.txt"), error.ToString()); } catch (IOException) { }
                // The message box is shown only when GJ_WINDOWS_QA_ROOT is unset or empty.
                if (String.IsNullOrEmpty(Environment.GetEnvironmentVariable("GJ_WINDOWS_QA_ROOT"))) { MessageBox.Show("업데이트를 적용하지 못했습니다. 기존 앱을 다시 열고 재시도하세요.\n" + error.Message, options.Title, MessageBoxButtons.OK, MessageBoxIcon.Information); }
            }
            return true;
        }

        /// <summary>
        /// Writes the code of the running CurrentVersion, which is the value HandleApplyUpdate
        /// polls for after starting the new executable.
        /// </summary>
        public static void ConfirmStartup(WindowsUpdateOptions options) {
            Directory.CreateDirectory(options.InstallDirectory);
            File.WriteAllText(Path.Combine(options.InstallDirectory, "startup-ready.txt"), VersionCode(options.CurrentVersion).ToString());
        }

        public static bool InstallIfNeeded(WindowsUpdateOptions options) {
            return InstallIfNeeded(options, null);
        }

        /// <summary>
        /// Returns false when already running from InstalledPath. Otherwise it installs or upgrades
        /// the copy there, launches it and returns true. An upgrade happens only when both file
        /// versions parse and the running file is newer. An IOException during the swap leaves the
        /// existing install in place and removes the .new file.
        /// </summary>
        public static bool InstallIfNeeded(WindowsUpdateOptions options, string openPath) {
            string source = Application.ExecutablePath;
            if (String.Equals(Path.GetFullPath(source), Path.GetFullPath(options.InstalledPath), StringComparison.OrdinalIgnoreCase)) { return false; }
            Directory.CreateDirectory(options.InstallDirectory);
            Version installedVersion;
            Version sourceVersion;
            if (!File.Exists(options.InstalledPath)) {
                File.Copy(source, options.InstalledPath, false);
            } else if (Version.TryParse(FileVersionInfo.GetVersionInfo(options.InstalledPath).FileVersion, out installedVersion)
                && Version.TryParse(FileVersionInfo.GetVersionInfo(source).FileVersion, out sourceVersion)
                && sourceVersion > installedVersion) {
                string next = options.InstalledPath + ".new";
                try {
                    File.Copy(source, next, true);
                    File.Replace(next, options.InstalledPath, options.InstalledPath + ".previous", true);
                } catch (IOException) {
                    try { if (File.Exists(next)) { File.Delete(next); } } catch (IOException) { }
                }
            }
            // Quoted so a path with spaces arrives as one argument.
            string openArgument = String.IsNullOrEmpty(openPath) ? String.Empty : "\"" + openPath + "\"";
            Process.Start(new ProcessStartInfo(options.InstalledPath, openArgument) { UseShellExecute = false, WorkingDirectory = options.InstallDirectory });
            return true;
        }
        /// <summary>
        /// Only sets the flag: a check already running keeps going, but its reports are dropped and
        /// later calls return early.
        /// </summary>
        public void Dispose() { disposed = true; }
    }
}
