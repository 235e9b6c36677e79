/*
 * Dialog that lists users and returns the chosen one. Show hosts it in a borderless topmost window
 * on a separate STA thread and waits for it. OkClick and CancelClick set DialogResult, which
 * closes the dialog, and only a true result yields SelectedUser, which tracks the list's
 * selection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Brarovo.Front.Api.Fenvera.Core.Models;

namespace Brarovo.Front.Api.Fenvera.Core.WPF
{
    /// <summary>
    /// Логика взаимодействия для SelectUserWindow.xaml
    /// </summary>
    public partial class SelectUserWindow : UserControl
    {
        public SelectUserWindow(List<User> users, string title = "Fenvera")
        {
            Users = users;
            InitializeComponent();
            userList.ItemsSource = Users;
            // The first user is preselected; for an empty list FirstOrDefault gives null and
            // nothing is selected.
            userList.SelectedItem = Users.FirstOrDefault();
        }

        public List<User> Users { get; set; }
        public User SelectedUser { get; set; }

        public static User Show(List<User> users, string title = "Fenvera")
        {
            User user = null;
            Thread thread = new Thread(() =>
            {
                var view = new SelectUserWindow(users, title);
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
                var result = win.ShowDialog();
                // ShowDialog returns a nullable bool; a false or null result, e.g. from Cancel,
                // makes Show return null.
                if (result != null && result.Value)
                {
                    user = view.SelectedUser;
                }
                else
                {
                    user = null;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            thread.Abort();
            return user;
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            ((Window)Parent).DialogResult = true;
        }
        private void CancelClick(object sender, RoutedEventArgs e)
        {
            ((Window)Parent).DialogResult = false;
        }

        private void UserList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Holds null when nothing is selected, since "as" yields null for anything that is not
            // a User.
            SelectedUser = userList.SelectedItem as User;
        }
    }
}
