/*
 * Formats log entries into a text block and also forwards them to Sentry: non-empty messages
 * become breadcrumbs, and any exception passed in is captured. Log checks IsEnabled, which accepts
 * every level, formats the state, and calls WriteMessage only when there is a message or an
 * exception. WriteMessage builds the text, appends the active scopes from the shared
 * ScopeProvider, and passes the result to the writer that GetLogLevelLogger returns for the level.
 */
using System;
using System.Text;
using Microsoft.Extensions.Logging;
using Sentry;

namespace WaiterServer.Infrastructure.Logging
{
    /// <inheritdoc />
    public partial class FrontLogger : ILogger
    {
        private readonly string _name;

        /// <summary>
        /// A fixed 39-space indent goes before the message, so the message starts on the line after
        /// the logger name, pushed to the right.
        /// </summary>
        private static readonly string _messagePadding = new string(' ', 39);

        /// <inheritdoc />
        public FrontLogger(string name, IExternalScopeProvider scopeProvider)
        {
            _name = name;
            ScopeProvider = scopeProvider;
        }

        internal IExternalScopeProvider ScopeProvider { get; set; }

        /// <inheritdoc />
        public FrontLogger(string name) : this(name, new LoggerExternalScopeProvider())
        {
        }

        /// <inheritdoc />
        public IDisposable BeginScope<TState>(TState state)
        {
            return ScopeProvider.Push(state);
        }

        /// <inheritdoc />
        public bool IsEnabled(LogLevel logLevel)
        {
            return true;
        }

        /// <inheritdoc />
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // IsEnabled returns true for every level, so this check never stops a call.
            if (!IsEnabled(logLevel))
            {
                return;
            }

            if (formatter == null)
            {
                throw new ArgumentNullException(nameof(formatter));
            }
            var message = formatter(state, exception);

            // An empty message with no exception writes nothing. An exception with no message is
            // still written and sent to Sentry.
            if (!string.IsNullOrEmpty(message) || exception != null)
            {
                WriteMessage(logLevel, _name, message, exception);
            }
        }

        private void WriteMessage(LogLevel logLevel, string logName, string message, Exception exception)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine(logName);
            if (!string.IsNullOrEmpty(message)) // Добавляем сообщение
            {
                stringBuilder.Append(_messagePadding); // Добавляем отступ 
                stringBuilder.Append(message); // Добавляем сообщение

                // Подготавливаем данные для их записывания в breadcrumbs Sentry
                var severityLocal = message;
                // Trace, Debug and any other level not listed here fall through to the Debug
                // breadcrumb level.
                var levelLocal = logLevel switch
                {
                    LogLevel.Information => BreadcrumbLevel.Info,
                    LogLevel.Error => BreadcrumbLevel.Error,
                    LogLevel.Warning => BreadcrumbLevel.Warning,
                    LogLevel.Critical => BreadcrumbLevel.Fatal,
                    _ => BreadcrumbLevel.Debug
                };

                // Записываем сообщение в breadcrumbs Sentry
                SentrySdk.AddBreadcrumb(severityLocal, null, null, null, levelLocal);
            }
            // Scopes follow the message, or come straight after the name line when there is no
            // message.
            GetScopeInformation(stringBuilder);

            // Добавляем при исключении информацию в Sentry и в логи
            if (exception != null)
            {
                // exception message
                stringBuilder.AppendLine().Append(exception.ToString());
                // Отправляем информацию об исключении в Sentry
                SentrySdk.CaptureException(exception);
            }

            // Выводим сообщение
            GetLogLevelLogger(logLevel).Invoke(stringBuilder.ToString());
        }

        /// <summary>
        /// Appends each active scope as " =&gt; scope". For example, name Orders, message Saved and
        /// one scope req5 give "Orders", a newline, 39 spaces, then "Saved =&gt; req5".
        /// </summary>
        private void GetScopeInformation(StringBuilder stringBuilder)
        {
            var length = stringBuilder.Length;
            ScopeProvider.ForEachScope((scope, state) =>
            {
                var (builder, scopeLength) = state;
                builder.Append(" => ").Append(scope);
            }, (stringBuilder, length));
        }
    }
}
