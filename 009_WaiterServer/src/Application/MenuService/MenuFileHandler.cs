/*
 * Stores the menu as JSON in the integration's data storage directory and reads it back. Saving
 * writes a temporary file first, then deletes any existing menu file and moves the temporary one
 * into its place. If serialization fails, the previous menu file is left untouched. Both saving
 * and loading log the menu file's size.
 */
using System.IO;
using System.Text.Json;
using Arbus.Network;
using Brarovo.Front.Api;
using Waiter.Shared.Domain.MenuAggregate;

namespace WaiterServer.Application.MenuService
{
    using Menu = Waiter.Shared.Domain.MenuAggregate.Menu;

    public static class MenuFileHandler
    {
        /// <summary>
        /// Both paths are recomputed on every access from the integration's current storage
        /// directory.
        /// </summary>
        private static string _menuFile => Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "menu.json");
        private static string _tempMenuFile => Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "temp-menu.json");
        public static bool FileExists => File.Exists(_menuFile);

        /// <summary>
        /// Создает временный файл с меню, удаляет старый и переименовывает новый
        /// </summary>
        public static void SaveToFile(Menu menu)
        {
            CreateTempMenuFile(menu);
            ReplaceTempFileWithMenuFile();
            LogMenuFileSize();
        }

        private static void CreateTempMenuFile(Menu menu)
        {
            using (FileStream menuFileStream = File.Create(_tempMenuFile))
            {
                JsonSerializer.Serialize(menuFileStream, menu, GlobalJsonSerializerOptions.Options);
            }
        }

        private static void ReplaceTempFileWithMenuFile()
        {
            // File.Move throws when the destination exists, so the old file has to be deleted
            // first.
            if (FileExists)
            {
                File.Delete(_menuFile);
            }

            File.Move(_tempMenuFile, _menuFile);
        }

        /// <summary>
        /// Парсим меню из файла
        /// </summary>
        public static Menu LoadFromFile()
        {
            LogMenuFileSize();
            // FileShare.Read lets other readers open the file at the same time.
            using (FileStream menuFileStream = File.Open(_menuFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return JsonSerializer.Deserialize<Menu>(menuFileStream, GlobalJsonSerializerOptions.Options);
            }
        }

        private static void LogMenuFileSize()
        {
            var fileInfo = new FileInfo(_menuFile);
            // Integer division truncates, so 1500 bytes logs 1 KB and anything under 1024 bytes
            // logs 0.
            var menuSize = fileInfo.Length / 1024;
            PluginContext.Log.Info($"Json menu file size is {menuSize} KB.");
        }
    }
}
