/*
 * Each test gives the compiled build program a fresh repository with a sample library and a bare
 * origin in its own temp folder, runs a target, and checks the files, tags and log that result.
 * Expected versions are read from the GitVersion JSON the build prints, so no test hard-codes a
 * version.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

// End-to-end: runs the built build program, as build.sh does, inside a sample repository made in a temp folder.
public class BuildTests : IDisposable
{
    /// <summary>
    /// Five levels above the test output folder is the repository root, which holds stubs and
    /// src/_build.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder, deleted in Dispose.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    string Repo => dir + "/repo/";
    string Origin => dir + "/origin.git";

    public void Dispose() => Directory.Delete(dir, true);

    (int ExitCode, string Log) Run(string file, string arguments, string workingDirectory = null)
    {
        // Only standard output is captured; that output is the log used in assertions.
        var start = new ProcessStartInfo(file, arguments) { WorkingDirectory = workingDirectory ?? Repo, RedirectStandardOutput = true };
        // Executables in the stubs folder are found before system ones.
        start.Environment["PATH"] = Root + "/stubs:" + start.Environment["PATH"];
        // Keeps MSBuild from leaving reusable worker nodes running after the build ends.
        start.Environment["MSBUILDDISABLENODEREUSE"] = "1";
        // The tests look for pushed images and uploaded installers under these folders.
        start.Environment["DOCKER_REGISTRY"] = dir + "/registry";
        start.Environment["UPDATE_STORE"] = dir + "/store";
        using var process = Process.Start(start);
        // Reading to the end before waiting keeps a full output pipe from blocking the child while
        // the parent waits.
        var log = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, log);
    }

    /// <summary>
    /// Giving the identity on each call lets commits work without global git config. Trim drops the
    /// trailing newline so rev-parse output compares equal.
    /// </summary>
    string Git(string arguments, string workingDirectory = null) => Run("git", "-c user.name=test -c user.email=test " + arguments, workingDirectory).Log.Trim();

    (int ExitCode, string Log) Build(string arguments) => Run("dotnet", Root + "/src/_build/out/Debug/net10.0/_build.dll " + arguments);

    /// <summary>
    /// Pulls a quoted field out of the JSON in the log, e.g. "Sha": "abc" gives abc. When nothing
    /// matches, it gives an empty string.
    /// </summary>
    static string GitVersionField(string log, string name) => Regex.Match(log, $"\"{name}\": \"([^\"]*)\"").Groups[1].Value;

    static void AssertFile(string path) => Assert.True(File.Exists(path), path);

    void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Repo + path));
        File.WriteAllText(Repo + path, text);
    }

    // A repository on `branch` whose origin holds its first commit; the sample library comes in a second, unpushed commit.
    void Sample(string target = null, string branch = "main")
    {
        Directory.CreateDirectory(dir + "/feed");
        // The bare origin gets main as its branch, whatever branch the sample repository uses.
        Git($"init -q --bare -b main {Origin}", dir);
        Git($"init -q -b {branch} {Repo}", dir);
        Git($"remote add origin file://{Origin}");
        // Build outputs are ignored, so files the build writes don't show up as changes.
        Write(".gitignore", "bin/\nobj/\noutput/\n.nuke/temp/\n.nuke/build.schema.json\n");
        Git("add -A");
        Git("commit -qm first");
        // Only this first commit reaches origin, along with any files written before Sample was
        // called.
        Git($"push -q origin {branch}");
        Write(".nuke/parameters.json", "{\"Solution\": \"Sample.sln\"}");
        Write("src/Sample/Sample.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework><GenerateAssemblyInfo>false</GenerateAssemblyInfo></PropertyGroup></Project>");
        Write("src/Sample/Properties/AssemblyInfo.cs", "[assembly: System.Reflection.AssemblyVersion(\"1.0.0.0\")]\n[assembly: System.Reflection.AssemblyFileVersion(\"1.0.0.0\")]\n[assembly: System.Reflection.AssemblyInformationalVersion(\"1.0.0\")]\n");
        // Braces are doubled to escape the interpolated string. With no target given, it uses the
        // NuGet target pointing at the temp feed.
        Write("buildSettings.json", $"{{\"Solution\": \"Sample\", \"UploadPackageName\": \"Sample.Update\", \"Projects\": [\"Sample\"], \"Target\": {target ?? $"{{\"Type\": \"NuGet\", \"Url\": \"{dir}/feed\", \"ApiKey\": \"key\"}}"}}}");
        Run("dotnet", "new sln -n Sample --format sln");
        Run("dotnet", "sln Sample.sln add --in-root src/Sample/Sample.csproj");
        Git("add -A");
        Git("commit -qm sample");
    }

    [Fact]
    public void PackMakesTheNuGetPackageWithTheGitVersion()
    {
        Sample();
        Write("output/stale.txt", "");

        var (exitCode, log) = Build("Pack");

        Assert.True(exitCode == 0, log);
        Assert.Contains("Nuke Version: ", log);
        Assert.Contains("Nuke Core Version: ", log);
        AssertFile(Repo + $"output/nuget/Sample.{GitVersionField(log, "NuGetVersionV2")}.nupkg");
        AssertFile(Repo + "output/bin/Sample.dll");
        Assert.False(File.Exists(Repo + "output/stale.txt"));
        var assemblyInfo = File.ReadAllText(Repo + "src/Sample/Properties/AssemblyInfo.cs");
        Assert.Contains($"AssemblyVersion(\"{GitVersionField(log, "AssemblySemVer")}\")", assemblyInfo);
        Assert.Contains($"AssemblyFileVersion(\"{GitVersionField(log, "AssemblySemFileVer")}\")", assemblyInfo);
        Assert.Contains($"AssemblyInformationalVersion(\"{GitVersionField(log, "InformationalVersion")}\")", assemblyInfo);
    }

    [Fact]
    public void PushPublishesThePackageAndTagsTheHeadOnOrigin()
    {
        Sample();

        var (exitCode, log) = Build("Push");

        Assert.True(exitCode == 0, log);
        var version = GitVersionField(log, "NuGetVersionV2");
        AssertFile(dir + $"/feed/Sample.{version}.nupkg");
        var head = Git("rev-parse HEAD");
        // ^{commit} peels the tag to its commit; the interpolated string writes it with doubled
        // braces.
        Assert.Equal(head, Git($"rev-parse {version}^{{commit}}", Origin));
        // Origin's main matching HEAD shows that the unpushed sample commit was pushed too.
        Assert.Equal(head, Git("rev-parse main", Origin));
    }

    [Fact]
    public void CheckGitBranchRefusesUnknownBranchNames()
    {
        Sample(branch: "experiment");
        Assert.NotEqual(0, Build("CheckGitBranch").ExitCode);

        Git("checkout -q -b feature/x");
        Assert.Equal(0, Build("CheckGitBranch").ExitCode);
    }

    [Fact]
    public void VersionFallsBackToHttpsWhenTheSshOriginCannotBeFetched()
    {
        Sample();
        // The ssh form of origin cannot be fetched, so the build must rewrite it to the https form
        // checked below.
        Git("remote set-url origin git@repo.example:group/app.git");

        var (exitCode, log) = Build("Version");

        Assert.True(exitCode == 0, log);
        Assert.Equal("https://repo.example/group/app.git", Git("remote get-url origin"));
    }

    [Fact]
    public void RestoreRefusesADirtyMainAndPushRefusesDebug()
    {
        Sample();
        Write("dirty.txt", "");
        Assert.Contains("The Repository is not Clean", Build("Restore").Log);

        var (exitCode, log) = Build("Push --configuration Debug");
        Assert.NotEqual(0, exitCode);
        // The log names the failed requirement by its condition text.
        Assert.Contains("Configuration.Equals(Configuration.Release)", log);
    }

    [Fact]
    public void PushBuildsTheInstallerWithItsManifestAndUploadsBoth()
    {
        // Written before Sample, so it lands in the first, pushed commit. The script packs
        // everything under output/files.
        Write("installer/installer.nsi", "OutFile \"${OUTFILE}\"\nSection\nSetOutPath $INSTDIR\nFile /r ../output/files/*\nSectionEnd\n");
        Sample("{\"Type\": \"Installer\"}");

        var (exitCode, log) = Build("Push");

        Assert.True(exitCode == 0, log);
        var exe = $"sample_{GitVersionField(log, "NuGetVersionV2")}.exe";
        var bytes = File.ReadAllBytes(Repo + "output/package/" + exe);
        Assert.Equal("MZ"u8.ToArray(), bytes[..2]);
        var manifest = JsonDocument.Parse(File.ReadAllText(Repo + "output/package/" + Path.ChangeExtension(exe, ".json"))).RootElement;
        string Field(string name) => manifest.GetProperty(name).GetString();
        Assert.Equal(("Sample", exe, GitVersionField(log, "InformationalVersion"), Git("rev-parse HEAD")), (Field("Name"), Field("Path"), Field("Version"), Field("Sha")));
        // The manifest's MD5 is the lowercase hex hash of the installer bytes.
        Assert.Equal(Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(bytes)), Field("MD5"));
        AssertFile(Repo + "output/files/Sample.dll");
        Assert.Empty(Directory.GetFiles(Repo + "output/files", "*.pdb"));
        // The upload folder is the upload package name in lowercase.
        Assert.Equal(bytes, File.ReadAllBytes(dir + "/store/sample.update/" + exe));
        AssertFile(dir + "/store/sample.update/" + Path.ChangeExtension(exe, ".json"));
    }

    [Fact]
    public void PushBuildsAndPushesTheDockerImage()
    {
        Write("Dockerfile", "FROM scratch\n");
        Sample("{\"Type\": \"Docker\", \"ImageName\": \"group/sample\", \"DockerFile\": \"Dockerfile\"}");

        var (exitCode, log) = Build("Push");

        Assert.True(exitCode == 0, log);
        // The image is pushed under the AssemblySemVer tag and under latest.
        AssertFile(dir + "/registry/group/sample/" + GitVersionField(log, "AssemblySemVer"));
        AssertFile(dir + "/registry/group/sample/latest");

        Directory.Delete(dir + "/registry", true);
        // Run alone after the registry is cleared, this target pushes the image again.
        Assert.Equal(0, Build("BuildAndPushDockerImage").ExitCode);
        AssertFile(dir + "/registry/group/sample/latest");
    }
}
