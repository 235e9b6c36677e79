/*
 * Adapts the host front API and plugin information to the gate context interface. Every property
 * is read live on each access, so values such as terminal or restaurant names reflect the host at
 * that moment rather than a stored copy.
 */
using System;
using System.IO;
using Clara.Shared.Enums;
using Clara.Gate.FrontPlugin;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;

namespace WaiterServer.Infrastructure
{
    internal class ClaraGateContext : IGateContext
    {
        public Guid RestaurantId => PluginContext.Operations.GetHostRestaurant().DepartmentId;
        public Guid TerminalId => PluginContext.Operations.GetHostTerminal().Id;
        public string TerminalsGroup => PluginContext.Operations.GetHostTerminalsGroup().Name;
        public string Restaurant => PluginContext.Operations.GetHostRestaurant().CompanyName;
        public string Terminal => PluginContext.Operations.GetHostTerminal().Name;
        public Version PluginVersion => PluginInfo.Version;
        public Version BraratroVersion => PluginInfo.FrontVersion;
        public string LogsDirectory => PluginInfo.LogsDirectory;
        /// <summary>
        /// The config directory is derived from the JSON config file path rather than stored
        /// separately.
        /// </summary>
        public string ConfigDirectory => Path.GetDirectoryName(PluginInfo.ConfigFileJson);
        public string PluginDirectory => PluginInfo.Directory;
        public PluginType PluginType => PluginType.WaiterServer;
    }
}
