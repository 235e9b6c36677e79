using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brarovo.Front.ConfigManagement.Json
{
    /// <summary>Конвертер JSON, переадресующий создание объектов указанному делегату.</summary>
    /// <typeparam name="T">Тип создаваемого объекта.</typeparam>
    public class DelegatedCreationConverter<T> : CustomCreationConverter<T>
    {
        /// <summary>Создаёт конвертер JSON типа <typeparamref name="T"/>, который создаёт объект через делегата.</summary>
        /// <param name="factory">Фабричный метод создания объекта.</param>
        /// <exception cref="ArgumentNullException"><paramref name="factory"/> is <c>null</c>.</exception>
        public DelegatedCreationConverter(Func<T> factory)
        {
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        /// <inheritdoc />
        public override T Create(Type objectType)
        {
            // The requested object type is ignored; the delegate alone decides the concrete
            // instance, which lets a subclass be created for a base type.
            return this.factory();
        }

        private readonly Func<T> factory;
    }
}
