/*
 * Watches a path and passes the full text of each changed file to a single subscriber.
 * SubscribeOnChange may be called only once; a second call throws. Events arrive only between
 * Start and Stop, and Dispose releases the watcher.
 */
using System;
using System.IO;

namespace WaiterServer.Infrastructure.MscolibWrappers.FileWatcher
{
    public class FileSystemWatcherWrapper : IFileSystemWatcher
    {
        private readonly FileSystemWatcher _fileSystemWatcher;
        private Action<TextReader>? _onChangeCallback;

        private Action<TextReader> OnChangeCallback
        {
            get => _onChangeCallback ?? throw new InvalidOperationException($"{nameof(OnChangeCallback)} cannot be null");
            set => _onChangeCallback = value;
        }

        public FileSystemWatcherWrapper(string path, string filter = "*.*")
        {
            _fileSystemWatcher = new FileSystemWatcher(path, filter);
        }

        public void SubscribeOnChange(Action<TextReader> callbackMethod)
        {
            if(_onChangeCallback != null)
            {
                throw new InvalidOperationException("FileWatcher already have OnChange subscribtion");
            }

            OnChangeCallback = callbackMethod;

            _fileSystemWatcher.Changed += FileSystemWatcherOnChanged;
        }

        /// <summary>
        /// The whole file is read into memory, and the reader is disposed when the callback
        /// returns, so the callback must not keep it. An IOException, for example while a writer
        /// still holds the file, is ignored and that change is skipped.
        /// </summary>
        private void FileSystemWatcherOnChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                using var text = new StringReader(File.ReadAllText(e.FullPath));
                
                OnChangeCallback.Invoke(text);
            }
            catch (IOException)
            {
            }
        }

        void IFileSystemWatcher.Start()
        {
            _fileSystemWatcher.EnableRaisingEvents = true;
        }

        void IFileSystemWatcher.Stop()
        {
            _fileSystemWatcher.EnableRaisingEvents = false;
        }

        public void Dispose()
        {
            _fileSystemWatcher.Dispose();
        }
    }
}
