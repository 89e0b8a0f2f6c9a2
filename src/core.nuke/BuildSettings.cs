/*
 * Reads build settings from JSON in two passes: the first learns the target's Type, and the second
 * re-reads the Target object as the class that holds that type's extra properties.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace core.nuke
{
    public enum TargetTypes
    {
        NuGet,
        Installer,
        Docker
    }

    public class TargetProperties
    {
        public TargetTypes Type { get; set; }
    }

    public class NuGetProperties : TargetProperties
    {
        public string Url { get; set; }
        public string ApiKey { get; set; }
    }

    public class DockerProperties : TargetProperties
    {
        public string ImageName { get; set; }
        public string DockerFile { get; set; }
    }

    public class BuildSettings
    {
        public string Solution { get; set; }
        public string UploadPackageName { get; set; }
        public string[] Projects { get; set; }
        public TargetProperties Target { get; set; }

        public static BuildSettings FromJson(string json)
        {
            var buildSettings = JsonConvert.DeserializeObject<BuildSettings>(json);
            // Newtonsoft first reads Target as the base class, so only Type is known. A JSON with
            // no Target object leaves it null and this throws. Installer has no extra fields and
            // keeps the base class.
            var targetType = buildSettings.Target.Type switch
            {
                TargetTypes.NuGet => typeof(NuGetProperties),
                TargetTypes.Docker => typeof(DockerProperties),
                _ => typeof(TargetProperties)
            };
            buildSettings.Target = (TargetProperties)JObject.Parse(json)["Target"].ToObject(targetType);
            return buildSettings;
        }
    }
}
