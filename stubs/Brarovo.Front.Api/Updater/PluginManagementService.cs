// Stands in for the front's API: the updater's list of deployed plug-ins. The stand-in lists the
// plug-ins deployed under PluginsFolderPath: each subfolder holds one plug-in, the assembly named
// after the folder (.dll or .exe, its .config beside it); the plug-in's config copy lives in
// ConfigsFolderPath/<folder>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Brarovo.Front.Api.Attributes;

namespace Brarovo.Front.Api.Updater
{
    public static class PluginManagementService
    {
        public static string PluginsFolderPath { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");
        public static string ConfigsFolderPath { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginConfigs");

        public static IReadOnlyList<PluginDeploymentInfo> GetPlugins()
        {
            if (!Directory.Exists(PluginsFolderPath))
                return new PluginDeploymentInfo[0];
            return Directory.GetDirectories(PluginsFolderPath)
                .Select(dir => new[] { ".dll", ".exe" }.Select(ext => Path.Combine(dir, Path.GetFileName(dir) + ext)).FirstOrDefault(File.Exists))
                .Where(path => path != null)
                .Select(path => new PluginDeploymentInfo(path, Path.Combine(ConfigsFolderPath, Path.GetFileName(Path.GetDirectoryName(path)))))
                .ToList();
        }
    }

    public sealed class PluginDeploymentInfo
    {
        public PluginDeploymentInfo(string filePath, string configsFolderPath)
        {
            FilePath = filePath;
            ConfigsFolderPath = configsFolderPath;
            var assembly = Assembly.LoadFrom(filePath);
            DisplayName = assembly.GetName().Name;
            Version = new FullPluginVersion(assembly.GetName().Version);
            // The module id is the plug-in's licence module id.
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            ModuleId = types.Select(t => t.GetCustomAttribute<PluginLicenseModuleIdAttribute>()?.ModuleId).FirstOrDefault(id => id != null) ?? 0;
        }

        public int ModuleId { get; }
        public string DisplayName { get; }
        public FullPluginVersion Version { get; }
        public bool IsDevelopment { get; }
        /// <summary>The plug-in's assembly.</summary>
        public string FilePath { get; }
        /// <summary>Where the front keeps the plug-in's config copy.</summary>
        public string ConfigsFolderPath { get; }

        /// <summary>The module version id of the plug-in's assembly: changes with each build.</summary>
        public Guid GetMVID() => Assembly.LoadFrom(FilePath).ManifestModule.ModuleVersionId;
    }

    public sealed class FullPluginVersion : IComparable<FullPluginVersion>
    {
        public FullPluginVersion(Version version) => Version = version ?? throw new ArgumentNullException(nameof(version));

        public Version Version { get; }

        public static bool TryParse(string value, out FullPluginVersion version)
        {
            version = System.Version.TryParse(value, out var v) ? new FullPluginVersion(v) : null;
            return version != null;
        }

        public int CompareTo(FullPluginVersion other) => other == null ? 1 : Version.CompareTo(other.Version);
        public static bool operator >(FullPluginVersion a, FullPluginVersion b) => a != null && a.CompareTo(b) > 0;
        public static bool operator <(FullPluginVersion a, FullPluginVersion b) => b > a;
        public override string ToString() => Version.ToString();
    }
}
