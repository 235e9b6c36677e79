/*
 * Disposable file watcher with Start and Stop; subscribed callbacks receive a TextReader on
 * change.
 */
using System;
using System.IO;

namespace WaiterServer.Infrastructure.MscolibWrappers.FileWatcher
{
    public interface IFileSystemWatcher : IDisposable
    {
        void SubscribeOnChange(Action<TextReader> callbackMethod);
        void Start();
        void Stop();
    }
}
