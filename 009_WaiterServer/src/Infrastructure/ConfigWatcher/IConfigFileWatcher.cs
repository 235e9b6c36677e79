/*
 * Contract for watching a plugin config file: configure a folder or pattern, subscribe TextReader
 * callbacks, then start and stop listening.
 */
using System;
using System.IO;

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
