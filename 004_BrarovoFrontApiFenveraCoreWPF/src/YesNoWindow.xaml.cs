using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Brarovo.Front.Api.Fenvera.Core.WPF
{
    /// <summary>
    /// Yes/No question. Show sits on a class without a WPF base, so the callers' methods (order
    /// submit, payment return) still run where WPF is missing as long as no question is asked.
    /// </summary>
    public static class YesNoWindow
    {
        /// <summary>True only when the cashier pressed "Да".</summary>
        public static bool Show(string msg, string title = "Fenvera")
        {
            bool result = false;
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
                    Content = new YesNoView(msg, title)
                };
                result = win.ShowDialog() == true;
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return result;
        }
    }

    /// <summary>
    /// Логика взаимодействия для YesNoWindow.xaml
    /// </summary>
    public partial class YesNoView : UserControl
    {
        public YesNoView(string text, string title = "Fenvera")
        {
            InitializeComponent();
            messege.Text = text;
            this.title.Content = title;
        }

        private void YesClick(object sender, RoutedEventArgs e)
        {
            ((Window)Parent).DialogResult = true;
        }

        private void NoClick(object sender, RoutedEventArgs e)
        {
            ((Window)Parent).DialogResult = false;
        }
    }
}
