

/*
 * Creates file watchers for a path, with or without a filter.
 */
namespace WaiterServer.Infrastructure.MscolibWrappers.FileWatcher
{
    public interface IFileSystemWatcherFactory
    {
        IFileSystemWatcher Create(string path, string filter);
        IFileSystemWatcher Create(string path);
    }
}
