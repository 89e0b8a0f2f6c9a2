/*
 * Stamps computed version strings into a project's hand-written assembly attributes by rewriting
 * the file's text with regular expressions.
 */
using System.Text.RegularExpressions;
using Nuke.Common.IO;
using Nuke.Common.ProjectModel;

namespace core.nuke.Tools
{
    public static class AssemblyVersionUpdater
    {
        // Rewrites the version attributes in the project's Properties/AssemblyInfo.cs; a project without it is left alone.
        public static void Run(Project project, VersionInfo versionInfo)
        {
            var assemblyInfo = project.Directory / "Properties" / "AssemblyInfo.cs";
            if (!assemblyInfo.FileExists())
                return;

            var text = assemblyInfo.ReadAllText();
            text = Regex.Replace(text, @"AssemblyVersion\(""[^""]*""\)", $"AssemblyVersion(\"{versionInfo.AssemblyVersion}\")");
            text = Regex.Replace(text, @"AssemblyFileVersion\(""[^""]*""\)", $"AssemblyFileVersion(\"{versionInfo.AssemblyFileVersion}\")");
            text = Regex.Replace(text, @"AssemblyInformationalVersion\(""[^""]*""\)", $"AssemblyInformationalVersion(\"{versionInfo.AssemblyInformationalVersion}\")");
            assemblyInfo.WriteAllText(text);
        }
    }
}
