using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Brarovo.Front.ConfigManagement
{
    /// <summary>
    /// Ленивое задачное вычисление.
    /// </summary>
    /// <typeparam name="T">Тип вычисляемого результата.</typeparam>
    public class AsyncLazy<T> : Lazy<Task<T>>
    {
        /// <summary>
        /// Создает ленивую задачу для синхронного выполнения функции.
        /// </summary>
        /// <param name="valueFactory">Функция для вычисления.</param>
        public AsyncLazy(Func<T> valueFactory)
            : base(() => Task.Factory.StartNew(valueFactory))
        {
        }
#pragma warning disable CA1068 // Cancellation token parameters must come last.
        /// <summary>
        /// Создает ленивую задачу для выполнения фабрики задач.
        /// </summary>
        /// <param name="taskFactory">Фабрика задач для вычисления.</param>
        public AsyncLazy(Func<Task<T>> taskFactory)
            : base(() => Task.Factory.StartNew(taskFactory).Unwrap())
        {
        }
#pragma warning restore CA1068 // Cancellation token parameters must come last.

        /// <summary>
        /// Возвращает получатель вычисляемого значения.
        /// </summary>
        /// <returns>Получатель вычисляемого значения.</returns>
        public TaskAwaiter<T> GetAwaiter()
        {
            // This lets callers write `await lazy`. Lazy<T> runs its factory once even when
            // several threads access it first at the same time, so every awaiter shares one task.
            // A faulted or cancelled task stays cached.
            return Value.GetAwaiter();
        }
    }
}
