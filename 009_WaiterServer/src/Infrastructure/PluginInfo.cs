/*
 * Holds fixed plugin facts and paths derived from the host. Version and FrontVersion are read
 * once, when the type is first used, while Directory, the IsSyrve and IsTalrodex checks and both
 * config-relative paths are recomputed on every access.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using static Brarovo.Front.Api.PluginContext;

namespace WaiterServer.Infrastructure
{
    public static class PluginInfo
    {
        public const string PluginName = "WaiterServer";

        public static string ConfigFileJson => Path.Combine(Integration.GetConfigsDirectoryPath(), "WaiterServerConfig.json");
        public static bool IsSyrve => Directory.ToLower().Contains("syrve");
        public static bool IsTalrodex => Directory.ToLower().Contains("talrodex");
        public static string Directory => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        /// <summary>
        /// Goes two levels up from the configs directory before adding Logs, so a configs path
        /// A\B\C resolves to A\Logs.
        /// </summary>
        public static string LogsDirectory => Path.GetFullPath(Path.Combine(Integration.GetConfigsDirectoryPath(), @"..\..\", "Logs"));

        public static Version Version { get; } = Assembly.GetExecutingAssembly().GetName().Version;
        /// <summary>
        /// Parses the file version of the host process's main module, and falls back to 0.0 when
        /// that version is null.
        /// </summary>
        public static Version FrontVersion { get; } = new Version(Process.GetCurrentProcess().MainModule.FileVersionInfo.FileVersion ?? "0.0");
    }
}
