/*
 * Runs the release pipeline for a solution as a dependency graph of Nuke targets, with Push as the
 * default goal. CheckGitBranch gates the run. Clean and Restore prepare the tree.
 * ParseBuildSettings loads buildSettings.json, and Version computes version numbers and stamps
 * them into the listed projects. Compile then rebuilds everything into output/bin. The NuGet,
 * installer and Docker targets each run only when the settings' target type matches their own.
 * State passes between targets through the buildSettings, versionInfo and packageFile fields, so a
 * target that reads a field must run after the target that sets it in the same run.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using core.nuke;
using core.nuke.Tools;
using LibGit2Sharp;
using Nuke.Common;
using Nuke.Common.CI;
using Nuke.Common.Git;
using Nuke.Common.IO;
using Nuke.Common.ProjectModel;
using Nuke.Common.Tools.DotNet;
using Nuke.Common.Tools.Git;
using Nuke.Common.Tools.GitVersion;
using Nuke.Common.Tools.MSBuild;
using Nuke.Common.Tooling;
using Nuke.Common.Utilities;
using Nuke.Common.Utilities.Collections;
using Serilog;
using static Nuke.Common.IO.FileSystemTasks;
using static Nuke.Common.Tools.Git.GitTasks;
using static Nuke.Common.Tools.MSBuild.MSBuildTasks;
using static Nuke.Common.EnvironmentInfo;
using Environment = System.Environment;

internal class Build : NukeBuild
{
    /// <summary>
    /// The field initializer sets Release, and a Configuration parameter passed on the command line
    /// replaces it. Pack, Push and CommitRepo refuse to run unless the value is Release.
    /// </summary>
    [Parameter("Configuration to build - Default is 'Debug' (local) or 'Release' (server)")]
    Configuration Configuration = Configuration.Release;

    [GitRepository]
    readonly GitRepository GitRepository;

    [Solution]
    readonly Solution Solution;

    AbsolutePath SourceDirectory => RootDirectory / "src";
    AbsolutePath TestsDirectory => RootDirectory / "tests";
    AbsolutePath OutputDirectory => RootDirectory / "output";
    AbsolutePath NugetDirectory => OutputDirectory / "nuget";
    AbsolutePath InstallerPackageDirectory => OutputDirectory / "package";
    AbsolutePath InstallerFilesDirectory => OutputDirectory / "files";
    AbsolutePath InstallerScriptDirectory => RootDirectory / "installer";
    /// <summary>
    /// This path resolves against the solution's directory, not RootDirectory, so the settings file
    /// must sit beside the .sln file.
    /// </summary>
    AbsolutePath PathBuildSettings => Solution.Directory / "buildSettings.json";

    /// <summary>
    /// These tools are located by name on PATH. NSIS below is located instead at a fixed Windows
    /// path or a fixed Unix path.
    /// </summary>
    [PathVariable("dnt")]
    readonly Tool DotNetTool;

    [PathVariable("Updater.UploadTool")]
    readonly Tool UploadTool;

    [PathVariable("Eazfuscator.NET")]
    readonly Tool EazFuscator;

    [PathVariable("TortoiseGitProc")]
    readonly Tool TortoiseGit;

    [LocalPath(@"C:\Program Files (x86)\NSIS\makensis.exe", "/usr/bin/makensis")]
    readonly Tool NSIS;

    [PathVariable("docker")]
    readonly Tool Docker;

    /// <summary>
    /// Version fills gitVersion and versionInfo. PackInstaller sets packageFile, which
    /// PushInstaller then reads.
    /// </summary>
    GitVersion gitVersion;
    string packageFile;
    VersionInfo versionInfo;
    BuildSettings buildSettings;

    /// <summary>
    /// The Requires check runs before the target body and fails the build unless the branch name
    /// matches one of the allowed prefixes. For example, "feature/login" matches the feat(ure)
    /// pattern, while "release/1.0" matches none and stops the run.
    /// </summary>
    Target CheckGitBranch => _ => _
        .Before(Restore)
        .Requires(() => Regex.Match(GitRepository.Branch, "^[Mm]aster|^[Mm]ain").Success ||
                        Regex.Match(GitRepository.Branch, "^[Dd]ev(elop)?(ment)?[-/#]?").Success ||
                        Regex.Match(GitRepository.Branch, "^[Ff]eat(ure)?[-/#]?").Success ||
                        Regex.Match(GitRepository.Branch, "^([Bb]ug)?([Ff]ix)[-/#]?|^([Hh]ot)?([Ff]ix)[-/#]?|^[Bb]ug[-/#]?").Success)
        .Executes(() =>
        {
            Log.Information($"Check Git Branch Name [{GitRepository.Branch}]: Success");
        });

    Target LogNukeVersion => _ => _
        .Executes(() =>
        {
            var versionNuke = typeof(NukeBuild).Assembly.GetName().Version;
            Log.Information($"Nuke Version: {versionNuke}");
            var versionNukeCore = typeof(BuildSettings).Assembly.GetName().Version;
            Log.Information($"Nuke Core Version: {versionNukeCore}");
        });

    Target Clean => _ => _
        .Before(Restore)
        .DependsOn(CheckGitBranch)
        .Executes(() =>
        {
            // Wipes every bin and obj folder under src and tests so that Compile starts from
            // scratch. Output is emptied, or created if it is absent.
            SourceDirectory.GlobDirectories("**/bin", "**/obj").DeleteDirectories();
            TestsDirectory.GlobDirectories("**/bin", "**/obj").DeleteDirectories();
            OutputDirectory.CreateOrCleanDirectory();
        });

    Target Restore => _ => _
        .Executes(() =>
        {
            // Only master or main branches must have a clean working copy before the restore is
            // allowed.
            if (Regex.Match(GitRepository.Branch, "^[Mm]aster|^[Mm]ain").Success)
            {
                Assert.True(GitHasCleanWorkingCopy(), "The Repository is not Clean");
            }

            MSBuild(x => x.SetTargetPath(Solution)
                .SetTargets("Restore"));
        });

    /// <summary>
    /// When the settings file is absent, this target is skipped rather than failed.
    /// </summary>
    Target ParseBuildSettings => _ => _
        .OnlyWhenDynamic(() => File.Exists(PathBuildSettings.ToString()), $"() => File.Exists({nameof(PathBuildSettings)})")
        .DependsOn(CheckGitBranch)
        .Requires(() => File.Exists(PathBuildSettings.ToString()))
        .Executes(() =>
        {
            buildSettings = BuildSettings.FromJson(File.ReadAllText(PathBuildSettings.ToString()));
        });

    Target Version => _ => _
        .DependsOn(LogNukeVersion,
            ParseBuildSettings)
        .Before(Compile)
        .After(ParseBuildSettings, Restore)
        .Executes(() =>
        {
            using (var repo = new Repository(Solution.Directory))
            {
                try
                {
                    repo.FetchRepo();
                }
                catch (LibGit2SharpException)
                {
                    var repoUrl = repo.Network.Remotes["origin"].Url;
                    if (repoUrl != null)
                    {
                        repo.UpdateRemoteUrl(repoUrl.Replace("git@repo.example:", "https://repo.example/"));
                    }
                }
            }

            Log.Information("Use GitVersion Default Config");
            // GitVersion runs with its default configuration. VersionCalculator then turns its
            // result into the assembly, file, package and informational version strings logged
            // below.
            gitVersion = GitVersionTasks.GitVersion().Result;

            versionInfo = VersionCalculator.FromGitVersionResult(gitVersion);

            Log.Information("AssemblyVersion: " + versionInfo.AssemblyVersion);
            Log.Information("AssemblyFileVersion: " + versionInfo.AssemblyFileVersion);
            Log.Information("PackageVersion: " + versionInfo.PackageVersion);
            Log.Information("PackageVersionExt: " + versionInfo.PackageVersionExt);
            Log.Information("AssemblyInformationalVersion: " + versionInfo.AssemblyInformationalVersion);

            // Only projects named in buildSettings.Projects get version attributes written, and
            // the _build project itself is always excluded.
            Solution.Projects
                .Where(x => x.Name != "_build")
                .Where(x => buildSettings.Projects.Contains(x.Name))
                .ForEach(x => { AssemblyVersionUpdater.Run(x, versionInfo); });
        });

    Target Compile => _ => _
        .DependsOn(Clean,
            Restore)
        .DependsOn(Version)
        .Before(PackInstaller)
        .Before(PackNuGet)
        .Executes(() =>
        {
            // Restore is disabled because the Restore target already ran it. MSBuild is forced to
            // x86 on Windows. Node reuse is enabled only for local builds, so CI agents do not
            // keep MSBuild processes alive.
            MSBuild(x => x.SetTargetPath(Solution)
                .SetTargets("Rebuild")
                .SetOutDir(OutputDirectory / "bin")
                .SetRestore(false)
                .SetMSBuildPlatform(IsWin ? MSBuildPlatform.x86 : null)
                .SetConfiguration(Configuration)
                .SetVerbosity(MSBuildVerbosity.Minimal)
                .SetMaxCpuCount(Environment.ProcessorCount)
                .SetNodeReuse(IsLocalBuild));
        });

    /// <summary>
    /// This is an aggregate target with no body of its own. It requires a clean working copy and
    /// the Release configuration, and the pack targets it depends on skip themselves when the
    /// target type does not match.
    /// </summary>
    Target Pack => _ => _
        .Requires(() => GitHasCleanWorkingCopy())
        .DependsOn(PackInstaller, PackNuGet, Compile)
        .Requires(() => Configuration.Equals(Configuration.Release))
        .Executes(() => { });

    /// <summary>
    /// Calls the solution's MSBuild Pack target, which writes the .nupkg files to output/nuget with
    /// the computed package version.
    /// </summary>
    Target PackNuGet => _ => _
        .DependsOn(Restore, Clean, Compile)
        .DependsOn(ParseBuildSettings, Version)
        .OnlyWhenDynamic(() => buildSettings.Target.Type == TargetTypes.NuGet)
        .Executes(() => MSBuild(x => x.SetTargetPath(Solution)
            .SetTargets("Pack")
            .SetRestore(false)
            .SetPackageVersion(versionInfo.PackageVersion)
            .SetPackageOutputPath(NugetDirectory)
            .SetConfiguration(Configuration)
            .SetVerbosity(MSBuildVerbosity.Minimal)
            .SetMaxCpuCount(Environment.ProcessorCount)));

    Target PackInstaller => _ => _
        .DependsOn(ParseBuildSettings, Version)
        .OnlyWhenDynamic(() => buildSettings.Target.Type == TargetTypes.Installer)
        .Executes(() =>
        {
            // A missing script is only logged, not thrown, so execution continues to the NSIS
            // call.
            string nsiPath = Path.Combine(InstallerScriptDirectory, "installer.nsi");

            if (!File.Exists(nsiPath))
            {
                Log.Error("Installer Script does not exist at {0}", nsiPath);
            }

            InstallerFilesDirectory.CreateOrCleanDirectory();
            // The installer payload is the whole compiled output. Debug symbols are stripped from
            // it afterwards.
            CopyDirectoryRecursively(OutputDirectory / "bin",
                InstallerFilesDirectory,
                DirectoryExistsPolicy.Merge,
                FileExistsPolicy.Overwrite);

            // Delete unnecessary files
            InstallerFilesDirectory.GlobFiles("*.pdb")
                .DeleteFiles();

            InstallerPackageDirectory.CreateOrCleanDirectory();
            // Builds the package name from the lowercased solution name and the package version.
            // For example, "MyApp" with version 1.2.3 gives output/package/myapp_1.2.3.exe. NSIS
            // receives this path and the version as OUTFILE and VERSION defines.
            packageFile = Path.Combine(InstallerPackageDirectory,
                buildSettings.Solution.ToLower() + "_" + versionInfo.PackageVersion + ".exe");
            NSIS.Invoke(
                $"-DOUTFILE=\"{packageFile}\" -DVERSION={versionInfo.PackageVersion} {nsiPath}");

            // The manifest is written next to the installer, with the same name and a .json
            // extension.
            string manifestJsonFile = packageFile.Replace(".exe", ".json");
            var packageManifest = new PackageManifest
            {
                Name = buildSettings.Solution,
                Path = Path.GetFileName(packageFile),
                Version = versionInfo.AssemblyInformationalVersion,
                Sha = versionInfo.Sha,
                BuildDate = DateTime.Now
            };

            // The MD5 hash is stored as lowercase hex without separators. For example, bytes AB 01
            // become "AB-01" from BitConverter and then "ab01".
            using (var md5Contex = MD5.Create())
            {
                using (var fileStream = File.OpenRead(packageFile))
                {
                    var hash = md5Contex.ComputeHash(fileStream);
                    packageManifest.MD5 = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                }
            }

            // write info
            using StreamWriter writer = new StreamWriter(manifestJsonFile);
            // The using declaration disposes the writer, which flushes the manifest, when the
            // lambda ends.
            writer.Write(System.Text.Json.JsonSerializer.Serialize(packageManifest));
        });

    Target PushNuget => _ => _
        .DependsOn(PackNuGet)
        .OnlyWhenDynamic(() => buildSettings.Target.Type == TargetTypes.NuGet)
        .Executes(() =>
        {
            // The NuGet target type carries the feed URL and API key. Every .nupkg in output/nuget
            // is pushed with them.
            var nuGetProperties = buildSettings.Target as NuGetProperties;

            NugetDirectory.GlobFiles("*.nupkg")
                .ForEach(x => DotNetTasks.DotNetNuGetPush(_ =>
                    _.SetTargetPath(x)
                        .SetSource(nuGetProperties.Url)
                        .SetApiKey(nuGetProperties.ApiKey)
                ));
        });

    Target PushInstaller => _ => _
        .DependsOn(PackInstaller)
        .OnlyWhenDynamic(() => buildSettings.Target.Type == TargetTypes.Installer)
        .Executes(() =>
        {
            // UploadPackageName overrides the solution name when it is set. For "MyApp", the
            // argument reads "-e -n=myapp -p=" followed by the installer path set by
            // PackInstaller.
            var packageName = buildSettings.UploadPackageName ?? buildSettings.Solution;
            string argument = "-e -n=" + packageName.ToLower() + " -p=" + packageFile;
            UploadTool.Invoke(argument);
        });

    /// <summary>
    /// When both targets are scheduled, this one is ordered before Version, and it runs only in the
    /// Release configuration.
    /// </summary>
    Target CommitRepo => _ => _
        .Before(Version)
        .Requires(() => Configuration.Equals(Configuration.Release))
        .Executes(() =>
        {
            using var repo = new Repository(Solution.Directory);
            var state = RepositoryInformation.GetRepositoryInformationForPath(Solution.Directory);
            var _ = state.HasUncommittedChanges;
        });

    Target CreateTag => _ => _
        .DependsOn(CommitRepo)
        .Executes(() =>
        {
            // Pushes the current branch first, then creates a tag named after the package version
            // and pushes that tag too.
            using var repo = new Repository(Solution.Directory);
            repo.Push();
            repo.CreateTagAndPush(versionInfo.PackageVersion);
        });

    /// <summary>
    /// Runs all three push targets; each one executes only for its own target type. After Push
    /// succeeds, CreateTag is triggered to tag the release.
    /// </summary>
    Target Push => _ => _
        .DependsOn(
            ParseBuildSettings,
            Version
        )
        .After(
            ParseBuildSettings,
            Version
        )
        .DependsOn(Compile)
        .DependsOn(
            PushNuget,
            PushInstaller,
            BuildAndPushDockerImage
        )
        .Triggers(CreateTag)
        .Requires(() => Configuration.Equals(Configuration.Release))
        .Executes(() => { });

    Target BuildAndPushDockerImage => _ => _
        .DependsOn(ParseBuildSettings, Version)
        .OnlyWhenDynamic(() => buildSettings.Target.Type == TargetTypes.Docker)
        .Executes(() =>
        {
            var dockerProperties = buildSettings.Target as DockerProperties;

            // A single docker build tags the image with both the assembly version and latest, and
            // --push publishes it. The build context is the current working directory.
            Docker.Invoke(
                $"build --push -t {dockerProperties.ImageName}:{versionInfo.AssemblyVersion} -t {dockerProperties.ImageName}:latest -f {dockerProperties.DockerFile} .");
        });

    /// <summary>
    /// With no targets on the command line, Push is the default. The returned int becomes the
    /// process exit code.
    /// </summary>
    public static int Main() => Execute<Build>(x => x.Push);
}
