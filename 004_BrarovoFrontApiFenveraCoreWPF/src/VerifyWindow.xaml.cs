/*
 * Keypad dialog that checks a typed verification code against the expected one. Digits fill Input
 * up to _length, and OK appears once that length is reached. Pressing OK sets Success and closes
 * the dialog only on a match; otherwise it shows an error box. A repeat button, enabled 60 seconds
 * after initialization, asks the RestApi to resend a code, replaces the expected code from the
 * response, and then waits another 60 seconds.
 */
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.Fenvera.Core.Api;
using Brarovo.Front.Api.Fenvera.Core.Models;
using RestSharp;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;

namespace Brarovo.Front.Api.Fenvera.Core.WPF
{
    /// <summary>
    /// Логика взаимодействия для VerifyWindow.xaml
    /// </summary>
    public partial class VerifyWindow : UserControl
    {
        private readonly RestApi _client;
        private readonly bool _isActionVerification;
        private readonly int _length;
        private readonly User _user;

        /// <summary>
        /// Expected code; Repeat_Click replaces it after each successful resend.
        /// </summary>
        private string _code;

        /// <summary>
        /// True only after OK is pressed with a matching code; stays false on cancel.
        /// </summary>
        public bool Success;

        public VerifyWindow(RestApi client, string code, User user, int length = 4, string name = "", bool isActionVerification = false)
        {
            // Subscribed before InitializeComponent so the handler is in place when initialization
            // completes, starting the first 60-second wait for RepeatButton.
            Initialized += (e, o) =>
            {
                Dispatcher.Invoke(() => { ShowRepeatButton(RepeatButton); });
            };

            InitializeComponent();
            _code = code;
            _length = length;
            _user = user;
            _client = client;
            _isActionVerification = isActionVerification;
            if (!string.IsNullOrEmpty(name))
            {
                Header.Text = name;
            }
        }

        private async void ShowRepeatButton(Button button)
        {
            // The delay runs off the UI thread; the await resumes on the UI thread, where the
            // button is re-enabled.
            await Task.Run(() => { Thread.Sleep(60000); });
            button.IsEnabled = true;
        }

        private void Num_Click(object sender, RoutedEventArgs e)
        {
            // Input is capped at _length digits; with the default of 4, a fifth press is ignored.
            if (Input.Text.Length < _length)
            {
                var bt = sender as Button;
                Input.Text += bt.Content.ToString();
                ChangeColor(bt);
                // OK appears only at the exact length; Clear_Click hides it again.
                if (Input.Text.Length == _length)
                {
                    OK.Visibility = Visibility.Visible;
                }
            }
        }

        private async void ChangeColor(Button bt)
        {
            var converter = new BrushConverter();
            var oldColor = bt.Background;
            var color = (Brush)converter.ConvertFromString("#CDC965");
            bt.Background = color;
            await Task.Run(() => { Thread.Sleep((100)); });
            bt.Background = oldColor;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ChangeColor(sender as Button);
            if ((sender as Button)?.Content.ToString() == "OK")
            {
                // Exact string comparison, e.g. "1234" matches only "1234".
                Success = _code.Equals(Input.Text);
                if (Success)
                {
                    ((Window)Parent).Close();
                }
                else
                {
                    // OkWindow.Show blocks this thread until the message dialog ends, and the
                    // keypad stays open for another try.
                    OkWindow.Show("Неверный код");
                }
            }
            else
            {
                ((Window)Parent).Close();
            }
        }

        private void ShowError(string message)
        {
            // Shows the message in a non-modal window, so this method returns without waiting.
            var window = new Window
            {
                WindowStyle = WindowStyle.None,
                SizeToContent = SizeToContent.WidthAndHeight,
                Topmost = true, // важно
                ShowActivated = true, // важно
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                Content = new OkWindow(message)
            };
            Focusable = false;
            window.Show();
        }

        private void Repeat_Click(object sender, RoutedEventArgs e)
        {
            ChangeColor(sender as Button);
            IRestResponse response;
            // For action verification the current code is sent again by SMS; otherwise Verify is
            // asked to confirm the user.
            if (_isActionVerification)
            {
                response = _client.SendSms(new SendSmsRequest {UserIds = _user.UserId, SmsMessage = "Код подтверждения: " + _code});
            }
            else
            {
                response = _client.Verify(new ConfirmRequest {User = _user});
            }
            // Any status other than 200 shows the response body and leaves the button and the code
            // unchanged.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                OkWindow.Show(response.Content);
            }
            else
            {
                RepeatButton.IsEnabled = false;
                ShowRepeatButton(RepeatButton);
                // Both branches take the new expected code from the "number" field of the JSON
                // response; if the field is missing, the code becomes null.
                _code = JObject.Parse(response.Content)["number"]?.ToString();
            }
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            Input.Text = "";
            ChangeColor(sender as Button);
            OK.Visibility = Visibility.Hidden;
        }

        private void Button_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Hovering over or focusing a button resets its background to white.
            var converter = new BrushConverter();
            ((Button) sender).Background = (Brush)converter.ConvertFromString("White");
        }

        private void Button_GotFocus(object sender, RoutedEventArgs e)
        {
            var converter = new BrushConverter();
            ((Button) sender).Background = (Brush)converter.ConvertFromString("White");
        }
    }
}
