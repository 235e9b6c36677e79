using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.ConfigManagement.Extensions
{
    /// <summary>Расширения для <see cref="Task"/>.</summary>
    internal static class TaskExtensions
    {
        /// <summary>Добавляет отмену операции по токену к текущей задаче.</summary>
        /// <typeparam name="T">Тип результата выполнения задачи.</typeparam>
        /// <param name="task">Текущая задача.</param>
        /// <param name="cancellationToken">Токен отмены.</param>
        /// <returns>Объект задачи.</returns>
        /// <remarks>
        /// Текущая задача будет выполняться в фоновом режиме, пока не будет завершена. Возвращаемая
        /// задача завершится по токену до выполнения текущей. Используется в случае, если исходная задача
        /// не поддерживает прерывание.
        /// </remarks>
        public static Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
        {
            if (task == null) throw new ArgumentNullException(nameof(task));

            // With a token that can never be cancelled, or a task already done, the task is
            // returned unwrapped.
            if (!cancellationToken.CanBeCanceled || task.IsCompleted)
            {
                return task;
            }

            // An already cancelled token yields a cancelled task at once, even though the original
            // task keeps running.
            if (cancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled<T>(cancellationToken);
            }

            return WithCancellationReal(task, cancellationToken);
        }

        private static async Task<T> WithCancellationReal<T>(Task<T> task, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<bool>();
            // The registration is disposed once either task finishes, so the token does not keep
            // the completion source alive.
            using (cancellationToken.Register(s => ((TaskCompletionSource<bool>) s).TrySetResult(true), tcs))
            {
                // When the token wins the race, the original task keeps running unobserved and
                // only the wrapper is cancelled.
                if (task != await Task.WhenAny(task, tcs.Task).ConfigureAwait(false))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            // Awaiting the finished task passes on its result or rethrows its own exception.
            return await task.ConfigureAwait(false);
        }
    }
}
