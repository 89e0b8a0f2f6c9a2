using core.nuke;
using Xunit;

public class BuildSettingsTests
{
    [Fact]
    public void FromJsonGivesEachTargetTypeItsOwnClassAndValues()
    {
        var nuGet = BuildSettings.FromJson(@"{""Solution"": ""App"", ""Projects"": [""App""], ""Target"": {""Type"": ""NuGet"", ""Url"": ""feed"", ""ApiKey"": ""key""}}");
        var docker = BuildSettings.FromJson(@"{""Solution"": ""App"", ""Target"": {""Type"": ""Docker"", ""ImageName"": ""app"", ""DockerFile"": ""Dockerfile""}}");
        var installer = BuildSettings.FromJson(@"{""Solution"": ""App"", ""UploadPackageName"": ""Up"", ""Target"": {""Type"": ""Installer""}}");

        Assert.Equal("App", nuGet.Solution);
        Assert.Equal(new[] { "App" }, nuGet.Projects);
        var nuGetProperties = Assert.IsType<NuGetProperties>(nuGet.Target);
        Assert.Equal((TargetTypes.NuGet, "feed", "key"), (nuGetProperties.Type, nuGetProperties.Url, nuGetProperties.ApiKey));
        var dockerProperties = Assert.IsType<DockerProperties>(docker.Target);
        Assert.Equal((TargetTypes.Docker, "app", "Dockerfile"), (dockerProperties.Type, dockerProperties.ImageName, dockerProperties.DockerFile));
        Assert.Equal(TargetTypes.Installer, Assert.IsType<TargetProperties>(installer.Target).Type);
        Assert.Equal("Up", installer.UploadPackageName);
    }
}
