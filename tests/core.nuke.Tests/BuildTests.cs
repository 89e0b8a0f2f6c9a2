using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

// End-to-end: runs the built build program, as build.sh does, inside a sample repository made in a temp folder.
public class BuildTests : IDisposable
{
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    string Repo => Path.Combine(dir, "repo");
    string Origin => Path.Combine(dir, "origin.git");

    public void Dispose() => Directory.Delete(dir, true);

    (int ExitCode, string Log) Run(string file, string arguments, string workingDirectory = null)
    {
        var start = new ProcessStartInfo(file, arguments) { WorkingDirectory = workingDirectory ?? Repo, RedirectStandardOutput = true };
        start.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + start.Environment["PATH"];
        start.Environment["MSBUILDDISABLENODEREUSE"] = "1";
        start.Environment["DOCKER_REGISTRY"] = Path.Combine(dir, "registry");
        start.Environment["UPDATE_STORE"] = Path.Combine(dir, "store");
        foreach (var name in new[] { "GIT_AUTHOR_NAME", "GIT_AUTHOR_EMAIL", "GIT_COMMITTER_NAME", "GIT_COMMITTER_EMAIL" })
            start.Environment[name] = "test";
        using var process = Process.Start(start);
        var log = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, log);
    }

    string Git(string arguments, string workingDirectory = null) => Run("git", arguments, workingDirectory).Log.Trim();

    (int ExitCode, string Log) Build(string arguments) => Run("dotnet", Path.Combine(Root, "src/_build/out/Debug/net10.0/_build.dll") + " " + arguments);

    static string GitVersionField(string log, string name) => Regex.Match(log, $"\"{name}\": \"([^\"]*)\"").Groups[1].Value;

    void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Repo, path)));
        File.WriteAllText(Path.Combine(Repo, path), text);
    }

    // A repository on `branch` whose origin holds its first commit; the sample library comes in a second, unpushed commit.
    void Sample(string target, string branch = "main", string settings = "")
    {
        Git($"init -q --bare -b main {Origin}", dir);
        Git($"init -q -b {branch} {Repo}", dir);
        Git($"remote add origin file://{Origin}");
        Write(".gitignore", "bin/\nobj/\noutput/\n.nuke/temp/\n.nuke/build.schema.json\n");
        Git("add -A");
        Git("commit -qm first");
        Git($"push -q origin {branch}");
        Write(".nuke/parameters.json", "{\"Solution\": \"Sample.sln\"}");
        Write("src/Sample/Sample.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework><GenerateAssemblyInfo>false</GenerateAssemblyInfo></PropertyGroup></Project>");
        Write("src/Sample/Properties/AssemblyInfo.cs", "[assembly: System.Reflection.AssemblyVersion(\"1.0.0.0\")]\n[assembly: System.Reflection.AssemblyFileVersion(\"1.0.0.0\")]\n[assembly: System.Reflection.AssemblyInformationalVersion(\"1.0.0\")]\n");
        Write("buildSettings.json", $"{{\"Solution\": \"Sample\", {settings}\"Projects\": [\"Sample\"], \"Target\": {target}}}");
        Run("dotnet", "new sln -n Sample --format sln");
        Run("dotnet", "sln Sample.sln add --in-root src/Sample/Sample.csproj");
        Git("add -A");
        Git("commit -qm sample");
    }

    [Fact]
    public void PackMakesTheNuGetPackageWithTheGitVersion()
    {
        Sample($"{{\"Type\": \"NuGet\", \"Url\": \"{dir}/feed\", \"ApiKey\": \"key\"}}");
        Write("output/stale.txt", "");

        var (exitCode, log) = Build("Pack");

        Assert.True(exitCode == 0, log);
        Assert.Contains("Nuke Version: ", log);
        Assert.Contains("Nuke Core Version: ", log);
        Assert.True(File.Exists(Path.Combine(Repo, $"output/nuget/Sample.{GitVersionField(log, "NuGetVersionV2")}.nupkg")), log);
        Assert.True(File.Exists(Path.Combine(Repo, "output/bin/Sample.dll")));
        Assert.False(File.Exists(Path.Combine(Repo, "output/stale.txt")));
        var assemblyInfo = File.ReadAllText(Path.Combine(Repo, "src/Sample/Properties/AssemblyInfo.cs"));
        Assert.Contains($"AssemblyVersion(\"{GitVersionField(log, "AssemblySemVer")}\")", assemblyInfo);
        Assert.Contains($"AssemblyFileVersion(\"{GitVersionField(log, "AssemblySemFileVer")}\")", assemblyInfo);
        Assert.Contains($"AssemblyInformationalVersion(\"{GitVersionField(log, "InformationalVersion")}\")", assemblyInfo);
    }

    [Fact]
    public void PushPublishesThePackageAndTagsTheHeadOnOrigin()
    {
        Sample($"{{\"Type\": \"NuGet\", \"Url\": \"{dir}/feed\", \"ApiKey\": \"key\"}}");
        Directory.CreateDirectory(Path.Combine(dir, "feed"));

        var (exitCode, log) = Build("Push");

        Assert.True(exitCode == 0, log);
        var version = GitVersionField(log, "NuGetVersionV2");
        Assert.True(File.Exists(Path.Combine(dir, $"feed/Sample.{version}.nupkg")), log);
        var head = Git("rev-parse HEAD");
        Assert.Equal(head, Git($"rev-parse {version}^{{commit}}", Origin));
        Assert.Equal(head, Git("rev-parse main", Origin));
    }

    [Fact]
    public void CheckGitBranchRefusesUnknownBranchNames()
    {
        Sample("{\"Type\": \"NuGet\"}", "experiment");
        Assert.NotEqual(0, Build("CheckGitBranch").ExitCode);

        Git("checkout -q -b feature/x");
        Assert.Equal(0, Build("CheckGitBranch").ExitCode);
    }

    [Fact]
    public void VersionFallsBackToHttpsWhenTheSshOriginCannotBeFetched()
    {
        Sample("{\"Type\": \"NuGet\"}");
        Git("remote set-url origin git@repo.example:group/app.git");

        var (exitCode, log) = Build("Version");

        Assert.True(exitCode == 0, log);
        Assert.Equal("https://repo.example/group/app.git", Git("remote get-url origin"));
    }

    [Fact]
    public void RestoreRefusesADirtyMainAndPushRefusesDebug()
    {
        Sample("{\"Type\": \"NuGet\"}");
        Write("dirty.txt", "");
        Assert.Contains("The Repository is not Clean", Build("Restore").Log);

        var (exitCode, log) = Build("Push --configuration Debug");
        Assert.NotEqual(0, exitCode);
        Assert.Contains("Configuration.Equals(Configuration.Release)", log);
    }
}
