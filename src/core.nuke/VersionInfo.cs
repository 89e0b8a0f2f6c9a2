/*
 * Carries the version strings and commit sha computed for one build, passed from version
 * calculation to stamping.
 */
namespace core.nuke
{
    public class VersionInfo
    {
        public string AssemblyVersion { get; set; }
        public string AssemblyFileVersion { get; set; }
        public string PackageVersion { get; set; }
        public string PackageVersionExt { get; set; }
        public string AssemblyInformationalVersion { get; set; }
        public string Sha { get; set; }
    }
}
