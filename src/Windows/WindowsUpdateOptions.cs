/*
 * Settings that Program builds once and the updater, the log and the form read: where the program
 * is installed, where its release manifest lives, which version runs now, and the public key that
 * release files must be signed with.
 */
using System;
using System.IO;

namespace Jallalia.Windows
{
    public sealed class WindowsUpdateOptions
    {
        public string Title { get; set; }
        public string InstallDirectory { get; set; }
        public string ExecutableName { get; set; }
        public string ManifestUrl { get; set; }
        public Version CurrentVersion { get; set; }
        public string InstalledPath { get { return Path.Combine(InstallDirectory, ExecutableName); } }
        /// <summary>
        /// Asked before a verified download is applied; null means it may be applied at once.
        /// </summary>
        public Func<bool> CanApplyNow { get; set; }
        /// <summary>
        /// The release-signing public key that VerifyRelease imports.
        /// </summary>
        public string PublicKeyXml { get; set; } = "<RSAKeyValue><Modulus>up6/SCF51pckEE4hD/UVSiyrqXmIXijN8O5Jf6k3RMdXc3ZBbDMyeQsqrGlnohX8FqdLMcNtQdy3RuXETa4qi1v82fIWgzXEr1h7upKKPm8XRzp8o2FkOmNHWi8vF0rJvS5+tEJLOcKzA1Tjh5NnorpzOFFFPkEZkGI0lPKbUGU0r0b5E115jsKdfvpH+CSMILB39H0ZdZ0RMqNLWPx3tdz8hmodp91jEbWB2DjSNRkMk6+XSa3L9/wwQio5BSdSObKU76dmrQU9uj5wjZp/mdAS/LDPVYOxsw0TnDxo4AcwdVGLddwqmkvm6h2syZZyFicaCVRItF5esyHU2E166w==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
