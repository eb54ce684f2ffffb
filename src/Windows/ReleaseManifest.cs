/*
 * The release manifest served beside each release, and the receipt that the downloading process
 * hands to the applying one. Property names are lowercase to match the JSON keys.
 */
namespace Jallalia.Windows
{
    public sealed class ReleaseManifest
    {
        public string versionName { get; set; }
        public int versionCode { get; set; }
        public string url { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
        public string signature { get; set; }
    }
}
