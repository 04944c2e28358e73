/*
 * The login gate for the desktop app. Credentials go to a UserManager built on App.DbContext. On
 * success the user is stored in App.CurrentUser, and a MainWindow becomes the application's main
 * window before this window closes. Closing this window while App.CurrentUser is still null shuts
 * down the whole application, so App.CurrentUser must be set before Close is called.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Eta.Infrastructure.Security;
using Eta.Domain.Models;

namespace Eta.Desktop
{
    public partial class LoginWindow : Window
    {
        private readonly UserManager _userManager;

        public LoginWindow()
        {
            InitializeComponent();
            _userManager = new UserManager(App.DbContext);
            
            // If the username box is already filled, focus goes straight to the password box.
            this.Loaded += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(TxtUsername.Text))
                    TxtUsername.Focus();
                else
                    TxtPassword.Focus();
            };

            this.Closing += (s, e) =>
            {
                // Security measure: closing the login window without authenticating means closing the entire app.
                if (App.CurrentUser == null)
                {
                    Application.Current.Shutdown();
                }
            };
        }

        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            // The username is trimmed but the password is passed exactly as typed.
            string username = TxtUsername.Text.Trim();
            string password = TxtPassword.Password;

            var (success, message, user) = _userManager.Authenticate(username, password);

            if (success && user != null)
            {
                // This must come before this.Close(), or the Closing handler would see no user and
                // shut the app down.
                App.CurrentUser = user;
                var mainWindow = new MainWindow();
                Application.Current.MainWindow = mainWindow;
                mainWindow.Show();
                this.Close();
            }
            else
            {
                // Shows the message returned by Authenticate and selects the password so the user
                // can retype it at once.
                AlertBorder.Visibility = Visibility.Visible;
                TxtAlert.Text = message;
                TxtPassword.SelectAll();
                TxtPassword.Focus();
            }
        }

        private void TxtPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Reuses the login handler. The key event args are accepted as RoutedEventArgs.
                BtnLogin_Click(sender, e);
            }
        }

        private void TxtWebsite_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Opens the target through the shell. Any failure is swallowed, so the click simply
            // does nothing.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://vendor.example") { UseShellExecute = true }); } catch { }
        }

        private void TxtEmail_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mailto:support@vendor.example") { UseShellExecute = true }); } catch { }
        }

        private void TxtWhatsapp_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://wa.me/200000000000") { UseShellExecute = true }); } catch { }
        }
    }
}
