/*
 * Runs the built program as a separate process against a fresh install root. Self-test mode must
 * report ten channels in its summary. A plain start over an installed 0.9.0 copy must replace that
 * copy with the served 1.0.0 release, keep the old copy as .previous, place the WebView2 libraries
 * and the notices, and show the window.
 */
using System.IO;
using System.Linq;
using NUnit.Framework;
using static Jallalia.Tests.Support;

namespace Jallalia.Tests
{
    public sealed class ProgramTests
    {
        [Test]
        public void SelfTestWritesItsSummaryForTheShippedCatalog() {
            string qa = Root();
            using (var run = Start(Program, "--self-test", qa)) { run.WaitForExit(); }
            Assert.That(File.ReadAllText(Path.Combine(qa, "LiveTV", "self-test.json")), Does.Contain("\"channels\":10"));
        }

        [Test]
        public void FirstStartUpgradesTheInstalledCopyAndOpensTheWindowFromIt() {
            string qa = Root(), installed = Path.Combine(qa, "LiveTV", "JallaliaLiveTV.exe");
            OldRelease(installed, "0.9.0");
            try {
                // WaitForExit only waits for the started process. The window therefore comes from
                // another process, and the test waits up to 60 seconds for FORM-SHOWN in the
                // diagnostics log.
                using (var run = Start(Program, "", qa)) { run.WaitForExit(); }
                Assert.That(Pump(() => Log(qa).Contains("FORM-SHOWN"), 60), Is.True, Log(qa));
                Assert.That(File.ReadAllBytes(installed), Is.EqualTo(File.ReadAllBytes(Program)));
                Assert.That(File.Exists(installed + ".previous"), Is.True);
                Assert.That(Directory.GetFiles(Path.Combine(qa, "LiveTV", "lib")).Select(Path.GetFileName), Is.EquivalentTo(new[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" }));
                Assert.That(File.ReadAllText(Path.Combine(qa, "LiveTV", "THIRD-PARTY-NOTICES.txt")), Does.Contain("Microsoft"));
            } finally { Stop(qa); }
        }
    }
}
