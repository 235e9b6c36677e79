using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brarovo.Front.Api.Fenvera.Core.Models.Registration
{
    /// <summary>
    /// One field of the registration form.
    /// </summary>
    public class RegisterFormProperty
    {
        /// <summary>
        /// Set from outside; it stays null until then.
        /// </summary>
        public static IReadOnlyCollection<RegisterFormProperty> Instance;

        /// <summary>
        /// Название (id) переменной
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// Отображаемое имя
        /// </summary>
        public string Label { get; set; }
        /// <summary>
        /// Тип данных поля
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public DataType DataType { get; set; }
        /// <summary>
        /// True, если значения нужно проверять на некорректность в плагине
        /// </summary>
        public bool NeedValidate { get; set; }
        /// <summary>
        /// Регулярное выражение для проверки введенного значения
        /// </summary>
        [JsonProperty("regExp")]
        public string RegEx { get; set; }
        /// <summary>
        /// Введенное значение
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Значения комбобокса
        /// </summary>
        public ICollection<ComboBoxValue> ComboboxValues { get; set; } = new ObservableCollection<ComboBoxValue>();
    }
}
