using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.ConfigManagement.Common
{
    /// <summary>Клиент сервиса конфигурации плагинов.</summary>
    public interface IConfigurationServiceClient : IDisposable
    {
        /// <summary>Запрашивает настройки плагина; ответ приходит через <see cref="OnUpdateSettings"/>.</summary>
        void QuerySettings(int moduleId);

        /// <summary>Загружает схему настроек плагина в сервис.</summary>
        void UpdateSchema(int moduleId, string name, string version, object schema, string hash);

        /// <summary>Загружает настройки плагина в сервис.</summary>
        void UploadSettings(int moduleId, string hash, object settings);

        /// <summary>Сообщает сервису состояние применения настроек.</summary>
        void SettingsUpdateStateChanged(int moduleId, string stateName, UpdateStateContext context = null);

        /// <summary>Настройки, присланные сервисом.</summary>
        event SetPluginConfigurationHandler OnUpdateSettings;
    }

    /// <summary>Фабрика клиентов сервиса конфигурации плагинов.</summary>
    public interface IConfigurationServiceClientFactory
    {
        /// <summary>Создаёт клиента, когда сервис доступен.</summary>
        Task<IConfigurationServiceClient> CreateClientAsync(CancellationToken token = default);
    }

    /// <summary>Обработчик настроек, присланных сервисом.</summary>
    /// <param name="moduleId">Модуль плагина.</param>
    /// <param name="hash">Хэш схемы, которую хранит сервис (null, если схемы нет).</param>
    /// <param name="version">Версия плагина, загрузившего схему.</param>
    /// <param name="restart">Сервис требует перезапуска.</param>
    /// <param name="config">Настройки (null, если в сервисе их нет).</param>
    /// <param name="overwriteToken">Отпечаток, с которым настройки перезаписывают ручные изменения.</param>
    public delegate void SetPluginConfigurationHandler(int moduleId, string hash, string version, bool restart, JObject config, string overwriteToken);

    /// <summary>Подробности состояния применения настроек.</summary>
    public sealed class UpdateStateContext
    {
        /// <summary>Текущие локальные настройки (при конфликте).</summary>
        public JObject Configuration { get; set; }

        /// <summary>Отпечаток локальных настроек: сервис присылает его, чтобы перезаписать ручные изменения.</summary>
        public string OverwriteToken { get; set; }

        /// <summary>Текст ошибки.</summary>
        public string Error { get; set; }

        /// <summary>Конфликт с ручными изменениями.</summary>
        public static UpdateStateContext Conflict(JObject configuration, string fingerprint) =>
            new UpdateStateContext { Configuration = configuration, OverwriteToken = fingerprint, Error = "Configuration was changed manually." };

        /// <summary>Ошибка применения.</summary>
        public static UpdateStateContext FromException(Exception exception) =>
            new UpdateStateContext { Error = exception.ToString() };
    }
}
