/*
 * Watches a plugin's config.xml for changes. Configure must run first: it picks the newest
 * directory matching the pattern under the parent of the integration configs path, creates a
 * watcher for config.xml there and records the file's full path. Before that, ConfigFullPath and
 * the subscribe, start and stop calls throw InvalidOperationException. Those three calls delegate
 * to the watcher, and disposal disposes it if one was created.
 */
using System;
using System.IO;
using System.Linq;

using Brarovo.Front.Api;

using WaiterServer.Infrastructure.MscolibWrappers.Directories;
using WaiterServer.Infrastructure.MscolibWrappers.FileWatcher;

namespace WaiterServer.Infrastructure.ConfigWatcher
{
	[Transient(typeof(IConfigFileWatcher))]
	public class ConfigFileWatcher : IConfigFileWatcher, IDisposable
	{
		public const string ConfigNameWithExtension = "config.xml";
		private readonly IDirectory _directory;
		private readonly IFileSystemWatcherFactory _fileSystemWatcherFactory;
		private DirectoryInfo _allPluginsConfigDirectory;
		private IFileSystemWatcher _fileWatcher;
		private string _configFullPath;

		public string ConfigFullPath
		{
			get => _configFullPath
				?? throw new InvalidOperationException($"{nameof(ConfigFullPath)} cannot be null");
			private set => _configFullPath = value;
		}

		private IFileSystemWatcher FileWatcher
		{
			get => _fileWatcher ?? throw new InvalidOperationException(
				$"{nameof(FileWatcher)} not configured. Configure it first");
			set => _fileWatcher = value;
		}

		/// <summary>
		/// Resolved on first use and cached. It is the parent of the integration configs path, so
		/// the search in Configure looks at sibling folders of that path.
		/// </summary>
		public DirectoryInfo AllPluginsConfigDirectory => _allPluginsConfigDirectory ?? (
			_allPluginsConfigDirectory = _directory.GetParent(PluginContext.Integration.GetConfigsDirectoryPath())
				?? throw new InvalidOperationException($"{nameof(AllPluginsConfigDirectory)} cannot be null"));

		public ConfigFileWatcher(IDirectory directory, IFileSystemWatcherFactory fileSystemWatcherFactory)
		{
			_directory = directory;
			_fileSystemWatcherFactory = fileSystemWatcherFactory;
		}

		public void Configure(string configFolderNameOrSearchPattern)
		{
			// When several directories match, the most recently created one is chosen; when none
			// match, an ArgumentException is thrown.
			var configDirectory = _directory.GetDirectories(AllPluginsConfigDirectory, configFolderNameOrSearchPattern)
				.OrderByDescending(x => x.CreationTime).FirstOrDefault()
				?? throw new ArgumentException("Couldn't found directory", configFolderNameOrSearchPattern);
			FileWatcher = _fileSystemWatcherFactory.Create(configDirectory.FullName, ConfigNameWithExtension);
			ConfigFullPath = Path.Combine(configDirectory.FullName, ConfigNameWithExtension);
		}

		public void SubscribeOnChange(Action<TextReader> callbackMethod)
		{
			FileWatcher.SubscribeOnChange(callbackMethod);
		}

		public void StartListen()
		{
			FileWatcher.Start();
		}

		public void StopListen()
		{
			FileWatcher.Stop();
		}

		/// <summary>
		/// Dispose is reachable only through IDisposable. It reads the field rather than the
		/// throwing property, so disposing an unconfigured instance does not throw.
		/// </summary>
		void IDisposable.Dispose()
		{
			_fileWatcher?.Dispose();
		}
	}
}
