/*
 * Builds the registration form at construction from the shared RegisterFormProperty list and keeps
 * each property mapped to its input in _inputs. On OK, the entered values are written back into
 * those same property objects and checked, and only then copied into Request. Both OK and Cancel
 * close the hosting window, which is found through Window.GetWindow.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api.Fenvera.Core.Models.Registration;

namespace Brarovo.Front.Api.Fenvera.Core.WPF.Registration
{
    /// <summary>
    /// Логика взаимодействия для RegisterWindow.xaml: one input per field of
    /// RegisterFormProperty.Instance. OK fills Request (field key to entered value) once every
    /// field that needs it matches its RegEx; Cancel leaves Request null.
    /// </summary>
    public partial class RegisterWindow : UserControl
    {
        private readonly ILogger _logger;
        private readonly Dictionary<RegisterFormProperty, Control> _inputs = new Dictionary<RegisterFormProperty, Control>();

        public Dictionary<string, string> Request { get; private set; }

        public RegisterWindow(ILogger logger)
        {
            _logger = logger;
            InitializeComponent();
            // A null Instance gives an empty form, so OK then sets Request to an empty dictionary.
            foreach (var property in RegisterFormProperty.Instance ?? new List<RegisterFormProperty>())
            {
                Fields.Children.Add(new Label { Content = property.Label, FontSize = 16 });
                Control input;
                switch (property.DataType)
                {
                    case DataType.ComboBox:
                        input = new ComboBox { ItemsSource = property.ComboboxValues, FontSize = 16 };
                        break;
                    case DataType.Date:
                        input = new DatePicker { FontSize = 16 };
                        break;
                    // String, Number, Phone and Email all get a TextBox prefilled with the
                    // property's current Value.
                    default:
                        input = new TextBox { Text = property.Value, FontSize = 16 };
                        break;
                }
                _inputs.Add(property, input);
                Fields.Children.Add(input);
            }
        }

        private static string ValueOf(Control input)
        {
            switch (input)
            {
                case ComboBox comboBox:
                    // Nothing selected, or an item that is not a ComboBoxValue, gives null.
                    return (comboBox.SelectedItem as ComboBoxValue)?.Value;
                case DatePicker datePicker:
                    // An empty date gives null. A chosen date is written as four-digit year,
                    // two-digit month and two-digit day joined by dashes.
                    return datePicker.SelectedDate?.ToString("yyyy-MM-dd");
                default:
                    return ((TextBox)input).Text;
            }
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            foreach (var pair in _inputs)
            {
                pair.Key.Value = ValueOf(pair.Value);
            }

            // Only fields with NeedValidate and a non-empty RegEx are checked, and a null value is
            // matched as an empty string. Regex.IsMatch succeeds on a match anywhere in the value
            // unless the pattern is anchored.
            var invalid = _inputs.Keys.Where(p => p.NeedValidate && !string.IsNullOrEmpty(p.RegEx)
                                                  && !Regex.IsMatch(p.Value ?? string.Empty, p.RegEx)).ToList();
            if (invalid.Any())
            {
                Error.Text = "Проверьте поля: " + string.Join(", ", invalid.Select(p => p.Label));
                _logger?.LogInformation("[RegisterWindow] invalid fields: " + string.Join(", ", invalid.Select(p => p.Key)));
                return;
            }

            // Null values become empty strings. Two properties sharing a Key would make
            // ToDictionary throw.
            Request = _inputs.Keys.ToDictionary(p => p.Key, p => p.Value ?? string.Empty);
            Window.GetWindow(this)?.Close();
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            Request = null;
            Window.GetWindow(this)?.Close();
        }
    }
}
