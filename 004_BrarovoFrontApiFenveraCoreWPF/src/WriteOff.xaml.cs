/*
 * Shows a keypad dialog on its own STA thread and blocks the caller until it closes. The digit,
 * all and clear buttons keep _value between 0 and the given maximum and mirror it in Input. OK and
 * Cancel set the window's DialogResult, which decides whether Show returns _value or 0.
 */
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Brarovo.Front.Api.Fenvera.Core.WPF
{
    /// <summary>
    /// Логика взаимодействия для WriteOff.xaml: how many points to write off, at most the given sum.
    /// </summary>
    public partial class WriteOff : UserControl
    {
        private readonly decimal _max;
        private decimal _value;

        public WriteOff(decimal max)
        {
            InitializeComponent();
            _max = max;
            Header.Text = $"Списать баллов (не более {max:N0})";
            Input.Text = "0";
        }

        /// <summary>Entered amount; 0 when the cashier cancels.</summary>
        public static decimal Show(decimal max)
        {
            decimal result = 0;
            // The window runs on a separate STA thread that is joined at once, so Show can be
            // called from a thread without a WPF dispatcher.
            Thread thread = new Thread(() =>
            {
                var view = new WriteOff(max);
                var win = new Window
                {
                    WindowStyle = WindowStyle.None,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    Topmost = true, // важно
                    ShowActivated = true, // важно
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    ResizeMode = ResizeMode.NoResize,
                    Content = view
                };
                if (win.ShowDialog() == true)
                {
                    result = view._value;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return result;
        }

        private void Num_Click(object sender, RoutedEventArgs e)
        {
            // Appends the pressed digit, and a value over the maximum is ignored. For example,
            // with a maximum of 150, pressing 3 after 15 gives 153, which is refused, while
            // pressing 0 gives 150.
            var value = _value * 10 + decimal.Parse(((Button)sender).Content.ToString());
            if (value <= _max)
            {
                SetValue(value);
            }
        }

        private void All_Click(object sender, RoutedEventArgs e)
        {
            // This can set a fractional maximum such as 12.5. After that, every digit press goes
            // over it and is ignored.
            SetValue(_max);
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            SetValue(0);
        }

        private void SetValue(decimal value)
        {
            _value = value;
            Input.Text = value.ToString(CultureInfo.CurrentCulture);
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            ((Window)Parent).DialogResult = true;
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            ((Window)Parent).DialogResult = false;
        }
    }
}
