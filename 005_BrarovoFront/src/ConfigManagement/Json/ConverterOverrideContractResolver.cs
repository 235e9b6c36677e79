using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Linq;

namespace Brarovo.Front.ConfigManagement.Json
{
    /// <summary>Переопределитель резолвера Json.NET, который позволяет сменить конфигурацию после сериализации / десериализации.</summary>
    internal sealed class ConverterOverrideContractResolver : DefaultContractResolver
    {
        /// <summary>
        ///	Creates a contract for an object based on its .NET type. Contract may alter serialization behavior at runtime.
        /// </summary>
        /// <param name="type">Тип объекта.</param>
        protected override JsonContract CreateContract(Type type)
        {
            var contract = base.CreateContract(type);

            // The first registered converter that can read the type replaces the contract's
            // converter; order in Converters decides between overlapping ones.
            var converter = Converters.FirstOrDefault(c => c.CanConvert(type) && c.CanRead);
            if (converter != null)
                contract.Converter = converter;

            return contract;
        }

        /// <summary>Конвертеры, которые нужно использовать вместо предыдущего.</summary>
        public List<JsonConverter> Converters { get; } = new List<JsonConverter>();
    }
}
