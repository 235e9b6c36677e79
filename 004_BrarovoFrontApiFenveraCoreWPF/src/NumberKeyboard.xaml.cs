/*
 * Numeric on-screen keyboard that collects either a card barcode or a phone number and returns it
 * as a Result. Show builds a borderless topmost window on its own STA thread and blocks the caller
 * until that dialog closes. The button handlers edit Input's text and copy it into
 * Input.DataContext, and the change handlers then decide whether OK is visible. Switching mode
 * with SetPhone or SetBarcode resets the text to a fixed prefix, and Delete and Clear never go
 * below it.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Brarovo.Front.Api.Fenvera.Core.WPF
{
    /// <summary>
    /// Логика взаимодействия для NumberKeyboard.xaml
    /// </summary>
    public partial class NumberKeyboard : UserControl
    {
        /// <summary>
        /// Filled in by the button handlers and handed back by Show once the dialog closes; IsPhone
        /// also drives the length rules.
        /// </summary>
        private readonly Result _result = new Result();
        /// <summary>
        /// Static, so each activation of any keyboard window replaces it with a fresh one-shot
        /// timer.
        /// </summary>
        private static System.Windows.Threading.DispatcherTimer _timer;

        [DllImport("user32.dll", EntryPoint = "SetCursorPos")]
        private static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")]
        public static extern void mouse_event(int dwFlags, int dx, int dy, int cButtons, int dwExtraInfo);
        public const int MOUSEEVENTF_LEFTDOWN = 0x02;
        public const int MOUSEEVENTF_LEFTUP = 0x04;

        private const int BarcodeLength = 6;
        /// <summary>
        /// Phone mode enables OK only at this length, e.g. the "+7" prefix plus ten digits gives
        /// 12.
        /// </summary>
        private const int PhoneLength = 12;
        /// <summary>
        /// Prefix set by the current mode ("+7" or empty); Delete stops at it and Clear restores
        /// it.
        /// </summary>
        private string _startText;

        public NumberKeyboard()
        {
            InitializeComponent();
            OK.Visibility = Visibility.Hidden;
            // Starts in barcode mode before the DataContextChanged handler is attached, so this
            // first reset does not update OK through that handler.
            SetBarcode();
            Input.DataContextChanged += InputTextInput;
            Loaded += NumberKeyboardLoaded;
        }

        private void NumberKeyboardLoaded(object sender, RoutedEventArgs e)
        {
            
        }

        public static Result Show()
        {
            Result result = null;
            // The dialog runs on a dedicated STA thread, as WPF windows require; Join makes Show
            // synchronous for the caller, and result is read only after ShowDialog returns.
            Thread thread = new Thread(() =>
            {
                var view = new NumberKeyboard();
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
                win.Deactivated += Window_Deactivated;
                win.Activated += Window_Activated;
                win.Activate();
                win.ShowDialog();
                // Cancel leaves IsCancelled true and Text null; OK leaves the entered text.
                result = view._result;
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            thread.Abort();
            return result;
        }
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
        private static void Window_Activated(object sender, EventArgs e)
        {
            var view = (sender as Window)?.Content as NumberKeyboard;
            // Each activation starts a one-second timer whose tick focuses Input by moving the
            // real cursor into it and sending a left click, then stops itself.
            _timer = new System.Windows.Threading.DispatcherTimer();
            _timer.Interval = new TimeSpan(0, 0, 1);
            _timer.Tick += (o, args) =>
            {
                Mouse.Capture(view.Input);
                // The point (5,5) in Input's own coordinates is converted to screen pixels for
                // SetCursorPos and mouse_event.
                var point = view.Input.PointToScreen(new Point(5,5));
                SetCursorPos((int)point.X, (int)point.Y);
                mouse_event(MOUSEEVENTF_LEFTDOWN, (int)point.X, (int)point.Y, 0, 0);
                mouse_event(MOUSEEVENTF_LEFTUP, (int)point.X, (int)point.Y, 0, 0);
                (o as System.Windows.Threading.DispatcherTimer)?.Stop();
            };
            _timer.Start();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
        private static void Window_Deactivated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Runs when Num_Click, Delete_Click or Clear_Click store the text in DataContext; WPF
        /// raises the event only when the new value differs from the old one.
        /// </summary>
        private void InputTextInput(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Phone mode needs exactly PhoneLength characters; barcode mode needs at least one.
            OK.Visibility = _result.IsPhone 
                ? e.NewValue.ToString().Length == PhoneLength ? Visibility.Visible : Visibility.Hidden 
                : e.NewValue.ToString().Length > 0 ? Visibility.Visible : Visibility.Hidden;
        }

        private void Num_Click(object sender, RoutedEventArgs e)
        {
            // In phone mode input stops at 12 characters, matching PhoneLength; barcode mode has
            // no cap here.
            if (_result.IsPhone && Input.Text.Length >= 12)
            {
                return;
            }
            var bt = sender as Button;
            ChangeColor(bt);
            
            Input.Text += bt.Content.ToString();
            // Mirroring the text into DataContext raises DataContextChanged, which re-evaluates
            // OK.
            Input.DataContext = Input.Text;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ChangeColor(sender as Button);
            // The button's caption decides the branch: "OK" keeps the text, and any other caption
            // cancels.
            if ((sender as Button)?.Content.ToString() == "OK")
            {
                ((Window)Parent).Close();
                _result.Text = Input.Text;
            }
            else
            {
                _result.IsCancelled = true;
                _result.Text = null;
                ((Window)Parent).Close();
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            ChangeColor(sender as Button);
            // Deleting stops at the mode prefix, "+7" in phone mode or an empty string in barcode
            // mode, so Remove never gets a negative index.
            if (Input.Text.Equals(_startText))
            {
                return;
            }
            Input.Text = Input.Text.Remove(Input.Text.Length - 1);
            Input.DataContext = Input.Text;
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            ChangeColor(sender as Button);
            Input.Text = _startText;
            Input.DataContext = Input.Text;
        }

        private async void ChangeColor(Button bt)
        {
            // Flashes the button in the highlight colour for about 100 ms; the await resumes on
            // the UI thread, so the old brush is restored there.
            var converter = new BrushConverter();
            var oldColor = bt.Background;
            var color = (Brush)converter.ConvertFromString("#CDC965");
            bt.Background = color;
            await Task.Run(() => { Thread.Sleep((100)); });
            bt.Background = oldColor;
        }

        private void CardButtonClick(object sender, RoutedEventArgs e)
        {
            SetBarcode();
        }

        private void PhoneButtonClick(object sender, RoutedEventArgs e)
        {
            SetPhone();
        }

        private void SetPhone()
        {
            // The selected mode button gets the highlight colour and the other is reset to
            // near-white.
            _result.IsPhone = true;
            var converter = new BrushConverter();
            _phoneButton.Background = (Brush)converter.ConvertFromString("#CDC965");
            _barcodeButton.Background = (Brush)converter.ConvertFromString("#FEFEFE");
            Input.IsEnabled = true;
            // Assigning both at once makes "+7" the prefix that Delete and Clear keep.
            Input.Text = _startText = "+7";
            Input.Focus();
        }

        public void SetBarcode()
        {
            _result.IsPhone = false;
            var converter = new BrushConverter();
            _barcodeButton.Background = (Brush)converter.ConvertFromString("#CDC965");
            _phoneButton.Background = (Brush)converter.ConvertFromString("#FEFEFE");
            Input.IsEnabled = true;
            Input.Text = _startText = "";
            Input.Focus();
        }

        private void Input_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Same rule as InputTextInput, applied on every text change.
            OK.Visibility = _result.IsPhone
                ? Input.Text.Length == PhoneLength ? Visibility.Visible : Visibility.Hidden
                : Input.Text.Length > 0 ? Visibility.Visible : Visibility.Hidden;
        }
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
        private void NumberKeyboard_OnLostFocus(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>Результат ввода пользователя.</summary>
        public class Result
        {
            /// <summary>Введённый код</summary> 
            public string Text { get; set; }
            /// <summary>Признак, что это ввод номера телефона</summary>
            public bool IsPhone { get; set; }
            /// <summary>Признак отмены ввода</summary> 
            public bool IsCancelled { get; set; }
        }
    }
}
