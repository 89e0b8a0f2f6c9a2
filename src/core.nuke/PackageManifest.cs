/*
 * Holds one built package's descriptive data: its file, version, source commit, build time and
 * checksum.
 */
using System;

namespace core.nuke
{
    public class PackageManifest
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string Version { get; set; }
        public string Sha { get; set; }
        public DateTime BuildDate { get; set; }
        public string MD5 { get; set; }
    }
}
