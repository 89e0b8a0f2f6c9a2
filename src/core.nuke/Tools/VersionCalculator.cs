/*
 * Maps a GitVersion result onto VersionInfo, choosing which GitVersion string serves each version
 * use. The package version comes from NuGetVersionV2, which the tests expect in package file
 * names.
 */
using Nuke.Common.Tools.GitVersion;

namespace core.nuke.Tools
{
    public static class VersionCalculator
    {
        public static VersionInfo FromGitVersionResult(GitVersion gitVersion)
        {
            return new VersionInfo
            {
                AssemblyVersion = gitVersion.AssemblySemVer,
                AssemblyFileVersion = gitVersion.AssemblySemFileVer,
                PackageVersion = gitVersion.NuGetVersionV2,
                PackageVersionExt = gitVersion.FullSemVer,
                AssemblyInformationalVersion = gitVersion.InformationalVersion,
                Sha = gitVersion.Sha
            };
        }
    }
}
