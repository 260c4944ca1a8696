/*
 * Holds the fields of a launcher update manifest: version, installer link, checksum, mandatory
 * flag and notes.
 */
namespace FairyTailAwakened.Launcher
{
    public sealed class LauncherUpdateManifest
    {
        public string Version { get; set; }
        public string InstallerUrl { get; set; }
        public string Sha256 { get; set; }
        public bool Mandatory { get; set; }
        public string Notes { get; set; }
    }
}
