/*
 * Checks that FromJson gives each target type its own class with that type's fields filled in, and
 * also reads the top-level settings.
 */
using core.nuke;
using Xunit;

public class BuildSettingsTests
{
    [Fact]
    public void FromJsonGivesEachTargetTypeItsOwnClassAndValues()
    {
        var nuGet = BuildSettings.FromJson(@"{""Solution"": ""App"", ""Projects"": [""App""], ""Target"": {""Type"": ""NuGet"", ""Url"": ""feed"", ""ApiKey"": ""key""}}");
        // Only Target is required; the Docker and Installer samples leave the other settings out.
        var docker = BuildSettings.FromJson(@"{""Target"": {""Type"": ""Docker"", ""ImageName"": ""app"", ""DockerFile"": ""Dockerfile""}}");
        var installer = BuildSettings.FromJson(@"{""UploadPackageName"": ""Up"", ""Target"": {""Type"": ""Installer""}}");

        Assert.Equal(("App", "App"), (nuGet.Solution, Assert.Single(nuGet.Projects)));
        var nuGetProperties = Assert.IsType<NuGetProperties>(nuGet.Target);
        Assert.Equal((TargetTypes.NuGet, "feed", "key"), (nuGetProperties.Type, nuGetProperties.Url, nuGetProperties.ApiKey));
        var dockerProperties = Assert.IsType<DockerProperties>(docker.Target);
        Assert.Equal((TargetTypes.Docker, "app", "Dockerfile"), (dockerProperties.Type, dockerProperties.ImageName, dockerProperties.DockerFile));
        // IsType is an exact check, so this confirms that Installer falls back to the base class
        // rather than a subclass.
        Assert.Equal((TargetTypes.Installer, "Up"), (Assert.IsType<TargetProperties>(installer.Target).Type, installer.UploadPackageName));
    }
}
