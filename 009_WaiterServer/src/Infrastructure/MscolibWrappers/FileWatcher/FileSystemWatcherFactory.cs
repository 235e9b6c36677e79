/*
 * Creates file-system watchers through a wrapper; the overload without a filter watches every file
 * by passing the "*.*" pattern.
 */
namespace WaiterServer.Infrastructure.MscolibWrappers.FileWatcher
{
    [Transient(typeof(IFileSystemWatcherFactory))]
    public class FileSystemWatcherFactory : IFileSystemWatcherFactory
    {
        public IFileSystemWatcher Create(string path, string filter)
        {
            return new FileSystemWatcherWrapper(path, filter);
        }

        public IFileSystemWatcher Create(string path)
        {
            return new FileSystemWatcherWrapper(path, "*.*");
        }
    }
}
