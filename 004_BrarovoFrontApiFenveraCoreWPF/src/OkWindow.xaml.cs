/*
 * Message box with a title that Show displays as a borderless topmost dialog on its own STA
 * thread, blocking the caller until that thread finishes.
 */
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Brarovo.Front.Api.Fenvera.Core.WPF
{
    /// <summary>
    /// Логика взаимодействия для OkWindow.xaml
    /// </summary>
    public partial class OkWindow : UserControl
    {
        public OkWindow(string text, string title = "Fenvera")
        {
            InitializeComponent();
            messege.Text = text;
            this.title.Content = title;
            // OkClick also runs when the control loses focus, so moving focus away hides the
            // window.
            LostFocus += OkClick;
        }

        public static void Show(string msg, string title = "Fenvera")
        {
            // WPF windows need an STA thread; Join keeps the caller waiting until ShowDialog
            // returns on it.
            Thread thread = new Thread(() =>
            {
                var win = new Window
                {
                    WindowStyle = WindowStyle.None,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    Topmost = true, // важно
                    ShowActivated = true, // важно
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    ResizeMode = ResizeMode.NoResize,
                    Content = new OkWindow(msg, title)
                };
                win.ShowDialog();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            thread.Abort();
        }

        /// <summary>
        /// Hides the hosting window rather than closing it.
        /// </summary>
        private void OkClick(object sender, RoutedEventArgs e)
        {
            ((Window)Parent).Hide();
        }
    }
}
