/*
 * Holds loyalty-system settings and renders them for logs. Properties marked with NameInLog are
 * found by reflection and sorted by property name, and each one is formatted by its own attribute
 * instance. A value whose type has marked properties of its own is printed as a heading line, with
 * its marked children indented beneath it. The Url setter normalizes input so that stored URLs are
 * lowercase and carry a scheme.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace WaiterServer.Infrastructure.ConfigJson
{
    public record CardAdvancedLoyalty
    {
        public string AuthorizationHeader { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
    }

    public record CardLoyaltySystem
    {
        private string _url = "http://127.0.0.1:7001";

        /// <summary>
        /// Advanced has no NameInLog attribute, so it is left out of the formatted log output.
        /// </summary>
        public CardAdvancedLoyalty Advanced { get; set; } = new();

        [NameInLog("Bonus payment type")]
        public Guid BonusPaymentTypeId { get; set; }

        [NameInLog("Deposit payment type")]
        public Guid DepositPaymentTypeId { get; set; }

        [NameInLog("State")]
        public bool Enabled { get; set; }

        [NameInLog("Url")]
        public string Url
        {
            get => _url;
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    _url = string.Empty;
                    return;
                }

                _url = value.ToLower().Contains("http")
                    ? value.ToLower()
                    : "http://" + value.ToLower();
            }
        }

        public string UserName { get; set; }
        public string UserSecret { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class NameInLogAttribute : Attribute
    {
        private string _friendlyName;
        private const string _childPropertyPadding = "  ";

        public NameInLogAttribute(string friendlyName)
        {
            _friendlyName = friendlyName;
        }

        public string Format(object value)
        {
            // Booleans are swapped for text first, so Enabled = true logs as "State: Enabled".
            if (value is bool boolean)
                value = boolean ? "Enabled" : "Disabled";

            var properties = GetOrderedProperties(value.GetType());

            if (properties.Any())
            {
                //This is a complex type. Format all of its values and indent the sub type values.

                var builder = new StringBuilder();
                builder.AppendLine(_friendlyName);
                FormatProperties(value, properties, builder, _childPropertyPadding);
                // The trim drops the newline that AppendLine left after the last child, so the
                // block nests cleanly inside a parent's own AppendLine.
                return builder.ToString().TrimEnd('\r', '\n');
            }

            // Simple values such as strings and Guids have no marked properties and end up here as
            // "Name: value".
            return $"{_friendlyName}: {value}";
        }

        public static void FormatProperties(object settingsInstance, IEnumerable<PropertyInfo> properties, StringBuilder builder, string padding = null)
        {
            foreach (var property in properties)
            {
                var value = property.GetValue(settingsInstance);
                var valueFormatter = GetFormatter(property);
                builder.Append(padding);
                builder.AppendLine(valueFormatter(value));
            }
        }

        public static IEnumerable<PropertyInfo> GetOrderedProperties(Type typeWithAttribute)
        {
            // Sorting is by property name, not by friendly name, so CardLoyaltySystem logs
            // BonusPaymentTypeId, DepositPaymentTypeId, Enabled and Url in that order.
            return typeWithAttribute.GetProperties()
                .Where(x => Attribute.IsDefined(x, typeof(NameInLogAttribute)))
                .OrderBy(x => x.Name);
        }

        public static Func<object, string> GetFormatter(PropertyInfo property)
        {
            var attribute = property.GetCustomAttribute<NameInLogAttribute>();
            return attribute.Format;
        }
    }
}
