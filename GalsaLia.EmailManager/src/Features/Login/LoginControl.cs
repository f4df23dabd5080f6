/*
 * WPF user control that collects a username and password and passes them to OnLogin subscribers on
 * each button click, marking whether the login button was the one pressed.
 */
using System.Windows;
using System.Windows.Controls;

namespace GalsaLia.EmailManager.Features.Login
{
    partial class LoginControl : UserControl
    {
        public LoginControl()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var eventArgs = new LoginControlEventArgs()
            {
                Username = UsernameText.Text,
                Password = PasswordText.Password
            };

            // A click from any other button using this handler leaves OkClicked at its default.
            if (sender == LoginButton)
            {
                eventArgs.OkClicked = true;
            }

            // Without subscribers the event is null, so raising is skipped.
            if (OnLogin != null)
            {
                OnLogin(this, eventArgs);
            }
        }

        public delegate void LoginControlEventHandler(object sender, LoginControlEventArgs args);
        public event LoginControlEventHandler OnLogin;
    }
}
