/*
 * Shows one user's details, bound through DataContext, and asks whether to confirm that client,
 * pick another one, or delete them. Show runs the dialog on its own STA thread, waits for it, and
 * returns the choice that the buttons stored in the static Result.
 */
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Brarovo.Front.Api.Fenvera.Core.Models;

namespace Brarovo.Front.Api.Fenvera.Core.WPF
{
    /// <summary>
    /// Логика взаимодействия для UserInfoWindow.xaml
    /// </summary>
    public partial class UserInfoWindow : UserControl
    {
        /// <summary>
        /// Static, so it is shared by all instances and keeps the last choice until a button sets
        /// it again; closing without a button returns the earlier value.
        /// </summary>
        public static UserInfoResult Result { get; private set; }

        public UserInfoWindow(User user)
        {
            // Set before InitializeComponent so that bindings created while the XAML loads see the
            // user.
            DataContext = user;
            InitializeComponent();
        }

        public static UserInfoResult Show(User user)
        {
            Thread thread = new Thread(() =>
            {
                var view = new UserInfoWindow(user);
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
                win.ShowDialog();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            thread.Abort();
            return Result;
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the dialog; only confirmation uses true, but Show
            // returns Result rather than the dialog's return value.
            Result = UserInfoResult.ConfirmClient;
            ((Window)Parent).DialogResult = true;
        }

        private void OtherClientOnClick(object sender, RoutedEventArgs e)
        {
            Result = UserInfoResult.OtherClient;
            ((Window)Parent).DialogResult = false;
        }

        private void RemoveOnClick(object sender, RoutedEventArgs e)
        {
            Result = UserInfoResult.DeleteClient;
            ((Window)Parent).DialogResult = false;
        }
    }
}
