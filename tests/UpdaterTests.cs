using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using Jallalia.Windows;
using NUnit.Framework;
using static Jallalia.Tests.Support;

namespace Jallalia.Tests
{
    [Apartment(ApartmentState.STA)]
    public sealed class UpdaterTests
    {
        [Test]
        public void ChecksFindTheServedReleaseAndDownloadIt() {
            string qa = Root();
            var options = Options(qa);
            var reports = new List<string>();
            string last = null;
            // Constructing a Form installs the Windows Forms synchronization context on this
            // thread, which Pump's DoEvents then services.
            new System.Windows.Forms.Form().Dispose();
            using (var updater = new WindowsUpdater(options, (text, pct) => { reports.Add(text + " " + pct); last = text; }, () => { })) {
                updater.Start();
                Assert.That(Pump(() => last != null && last.StartsWith("최신")), Is.True, last);
                // The running version 1.0.0 equals the served release, so the first check reports
                // the latest version.
                Assert.That(last, Is.EqualTo("최신 버전 · 1.0.0"));
                // From here the program claims to be 0.9.0, so the served 1.0.0, code 10000, is
                // newer. CanApplyNow returning false stops a download from being applied.
                options.CurrentVersion = new Version(0, 9, 0);
                options.CanApplyNow = () => false;
                // Marking code 10000 as failed makes the launch check report that earlier failure.
                // Check(true) still downloads, then waits because applying is not allowed now.
                File.WriteAllText(Path.Combine(options.InstallDirectory, "update-failed-code.txt"), "10000");
                updater.Foreground();
                // Pumps for one second with no stop condition, giving a foreground check time to
                // report if it ran. Within 60 s of the last check it must not run.
                Pump(() => false, 1);
                Assert.That(last, Is.EqualTo("최신 버전 · 1.0.0"), "a foreground check within 60 s is skipped");
                updater.CheckOnLaunch();
                Assert.That(Pump(() => last.StartsWith("새 버전 시작에 실패해")), Is.True, last);
                updater.Check(true);
                Assert.That(Pump(() => last == "작업이 끝나면 업데이트를 적용합니다."), Is.True, last);
            }
            // After disposal, the reports must include a full download and the verification step.
            // The saved file must equal the served program, and the receipt must name code 10000.
            Assert.That(reports, Does.Contain("업데이트 다운로드 100% 100").And.Contain("파일 해시·서명·버전 확인 중… 100"));
            Assert.That(File.ReadAllBytes(Path.Combine(options.InstallDirectory, "update-10000.exe")), Is.EqualTo(File.ReadAllBytes(Program)));
            Assert.That(File.ReadAllText(Path.Combine(options.InstallDirectory, "update-receipt.json")), Does.Contain("\"versionCode\":10000"));
        }

        /// <summary>A downloaded release, its receipt and an older installed copy, as ApplyPending leaves them.</summary>
        static string Pending(string qa) {
            string folder = Path.Combine(qa, "LiveTV"), update = Path.Combine(folder, "update-10000.exe");
            File.Copy(Program, update);
            var release = Manifest();
            release.url = release.url.Replace("localhost", "downloads.example");
            File.WriteAllText(Path.Combine(folder, "update-receipt.json"), new JavaScriptSerializer().Serialize(release));
            OldRelease(Path.Combine(folder, "JallaliaLiveTV.exe"), "0.9.0");
            return update;
        }

        [Test]
        public void ApplySwapsTheReleaseAndSeesItStart() {
            string qa = Root(), installed = Path.Combine(qa, "LiveTV", "JallaliaLiveTV.exe");
            string update = Pending(qa);
            var old = File.ReadAllBytes(installed);
            try {
                // The downloaded copy runs with the apply flag, and the test allows it at most 60
                // s to exit.
                using (var apply = Start(update, "--gj-apply-update 999999", qa)) { Assert.That(apply.WaitForExit(60000), Is.True); }
                Assert.That(File.ReadAllBytes(installed), Is.EqualTo(File.ReadAllBytes(Program)));
                Assert.That(File.ReadAllBytes(installed + ".previous"), Is.EqualTo(old));
                // startup-ready.txt holding 10000 marks the new release as started, and the log
                // shows it running as 1.0.0 with --updated.
                Assert.That(File.ReadAllText(Path.Combine(qa, "LiveTV", "startup-ready.txt")), Is.EqualTo("10000"));
                Assert.That(Log(qa), Does.Contain("START 1.0.0 args=--updated"));
            } finally { Stop(qa); }
        }

        [Test]
        public void ApplyRollsBackAReleaseThatNeverConfirms() {
            string qa = Root(), installed = Path.Combine(qa, "LiveTV", "JallaliaLiveTV.exe");
            string update = Pending(qa);
            var old = File.ReadAllBytes(installed);
            // Without DISPLAY the started copy has no display for its window and never confirms.
            // The old bytes must come back, 10000 must be marked as failed and an error text
            // written.
            using (var apply = Start(update, "--gj-apply-update 999999", qa, display: false)) { Assert.That(apply.WaitForExit(60000), Is.True); }
            Assert.That(File.ReadAllBytes(installed), Is.EqualTo(old));
            Assert.That(File.ReadAllText(Path.Combine(qa, "LiveTV", "update-failed-code.txt")), Is.EqualTo("10000"));
            Assert.That(File.ReadAllText(Path.Combine(qa, "LiveTV", "update-error.txt")), Does.Contain("새 버전이 시작을 확인하지 못했습니다."));
        }

        [Test]
        public void VerifyRefusesAFileThatDiffersFromItsManifest() {
            var options = Options(Root());
            // The unchanged served manifest verifies. Each refusal then alters one field and
            // expects its own message: the size plus one, a different hash, or a different
            // signature.
            Assert.That(() => WindowsUpdater.VerifyRelease(options, Manifest(), Program), Throws.Nothing);
            var refusals = new Dictionary<string, Action<ReleaseManifest>> {
                { "파일 크기가 다릅니다.", r => r.size++ },
                { "SHA-256 검증 실패", r => r.sha256 = new string('0', 64) },
                { "서명 검증 실패", r => r.signature = Convert.ToBase64String(new byte[256]) },
            };
            foreach (var refusal in refusals) {
                var release = Manifest(); refusal.Value(release);
                Assert.That(() => WindowsUpdater.VerifyRelease(options, release, Program), Throws.InstanceOf<Exception>().With.Message.EqualTo(refusal.Key));
            }
            // A second server labels the same program 1.0.1, so only the version claim is wrong,
            // and the version message is expected.
            using (var server = Serve("1.0.1", 8443)) {
                try {
                    var claimed = Manifest("https://localhost:8443/live-tv/windows/latest.json");
                    Assert.That(() => WindowsUpdater.VerifyRelease(options, claimed, Program), Throws.InstanceOf<InvalidDataException>().With.Message.EqualTo("실행 파일 버전이 다릅니다."));
                } finally { server.Kill(); }
            }
        }

        [Test]
        public void ManifestRulesRefuseBadVersionsAddressesAndBounds() {
            var options = Options(Root());
            Func<ReleaseManifest> good = () => new ReleaseManifest { versionName = "1.2.3", versionCode = 10203, url = "https://localhost/live-tv/windows/JallaliaLiveTV.exe", size = 1024, sha256 = new string('a', 64), signature = "c2ln" };
            // The good manifest passes: 1.2.3 matches code 10203, and the url is https on
            // localhost under /live-tv/windows/ ending in .exe. It also has size 1024, a
            // 64-character hash and a short signature.
            Assert.That(() => WindowsUpdater.ValidateManifest(options, good()), Throws.Nothing);
            Assert.That(() => WindowsUpdater.ValidateManifest(options, null), Throws.InstanceOf<InvalidDataException>());
            // Refused versions are two or four parts, major 0, minor or build of 100, and a code
            // that disagrees with the name. Refused addresses change the scheme, host, port,
            // query, fragment, user info, folder or extension, or contain an escape. The size
            // bounds are 1023 and 134217729, one past 128 MiB.
            var version = new Action<ReleaseManifest>[] { r => r.versionName = "1.2", r => r.versionName = "1.2.3.1", r => r.versionName = "0.2.3", r => r.versionName = "1.100.3", r => r.versionName = "1.2.100", r => r.versionCode = 10204 };
            var address = new[] { "http://localhost/live-tv/windows/a.exe", "https://other/live-tv/windows/a.exe", "https://localhost:8443/live-tv/windows/a.exe", "https://localhost/live-tv/windows/a.exe?x=1", "https://localhost/live-tv/windows/a.exe#x", "https://u@localhost/live-tv/windows/a.exe", "https://localhost/live-tv/a.exe", "https://localhost/live-tv/windows/a.zip", "https://localhost/live-tv/windows/a%20b.exe" };
            var bounds = new Action<ReleaseManifest>[] { r => r.size = 1023, r => r.size = 134217729, r => r.sha256 = new string('a', 63), r => r.signature = null, r => r.signature = new string('a', 1025) };
            var cases = version.Select(m => Tuple.Create(m, "버전 정보가 다릅니다."))
                .Concat(address.Select(u => Tuple.Create<Action<ReleaseManifest>, string>(r => r.url = u, "허용되지 않은 다운로드 주소입니다.")))
                .Concat(bounds.Select(m => Tuple.Create(m, "파일 검증 정보가 잘못되었습니다.")));
            foreach (var c in cases) {
                var release = good(); c.Item1(release);
                Assert.That(() => WindowsUpdater.ValidateManifest(options, release), Throws.InstanceOf<InvalidDataException>().With.Message.EqualTo(c.Item2), new JavaScriptSerializer().Serialize(release));
            }
        }

        [Test]
        public void VersionCodeCountsAMissingBuildAsZeroAndRefusesOverflow() {
            // The code is major*10000 + minor*100 + build, so 2.3.7 gives 20000+300+7 = 20307. A
            // two-part version has Build -1, counted as 0, giving 20300. Major 300000 times 10000
            // exceeds the int range and must throw.
            Assert.That(WindowsUpdater.VersionCode(new Version(2, 3, 7)), Is.EqualTo(20307));
            Assert.That(WindowsUpdater.VersionCode(new Version(2, 3)), Is.EqualTo(20300));
            Assert.That(() => WindowsUpdater.VersionCode(new Version(300000, 0, 0)), Throws.InstanceOf<OverflowException>());
        }
    }
}
