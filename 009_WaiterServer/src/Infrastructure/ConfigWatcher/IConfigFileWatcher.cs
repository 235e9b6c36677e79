using System;
using System.IO;
using System.Linq;
using Brarovo.Front.Api;
using WaiterServer.Infrastructure.MscolibWrappers.Directories;
using WaiterServer.Infrastructure.MscolibWrappers.FileWatcher;

namespace WaiterServer.Infrastructure.ConfigWatcher
{
    public interface IConfigFileWatcher
    {
        string ConfigFullPath { get; }
        DirectoryInfo AllPluginsConfigDirectory { get; }
        void Configure(string configFolderNameOrSearchPattern);
        void SubscribeOnChange(Action<TextReader> callbackMethod);
        void StartListen();
        void StopListen();
    }
}
