namespace PicasaPhone
{
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Media.Animation;

    using PicasaPhone.ViewModels;

    public partial class LoginControl : UserControl
    {
        public LoginControl()
        {
            this.InitializeComponent();
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateLoginButtonState();
        }

        private void UpdateLoginButtonState()
        {
            bool canLogin = false;

            // DataContext must be a LoginViewModel or null; another type makes the cast throw.
            LoginViewModel viewModel = (LoginViewModel)this.DataContext;
            if (viewModel != null)
            {
                // The captcha only counts when the view model requires one; user name and password
                // are always required.
                bool hasInvalidData = string.IsNullOrEmpty(viewModel.UserName) ||
                string.IsNullOrEmpty(viewModel.Password) ||
                (viewModel.CaptchaRequired && string.IsNullOrEmpty(viewModel.Captcha));

                canLogin = !hasInvalidData;
            }

            // The button starts disabled in XAML and is enabled only here.
            this.LoginButton.IsEnabled = canLogin;
        }

        private void OnLoginButtonClick(object sender, RoutedEventArgs e)
        {
            LoginViewModel viewModel = (LoginViewModel)this.DataContext;
            if (viewModel != null)
            {
                viewModel.Login();
            }
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // This event fires too quickly for the behind-the-scene two-way data bindings on a text box, 
            // particualrly when attempting to automatically log in.  This change calls UpdateSource() on
            // the binding expressions to ensure that the behind-the-scenes data bindings are completed
            // immediately as opposed to being deferred to a later on the UI thread which frequently occurs
            // too late and prevents the login process from actually working.
            TextBox textBox = (TextBox)sender;
            // Each TextBox using this handler must have a binding on Text, or bindingExpression is
            // null and UpdateSource throws.
            BindingExpression bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
            bindingExpression.UpdateSource();

            // Runs after UpdateSource so the check sees the value just typed.
            UpdateLoginButtonState();
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // This event fires too quickly for the behind-the-scene two-way data bindings on a password box, 
            // particualrly when attempting to automatically log in.  This change calls UpdateSource() on
            // the binding expressions to ensure that the behind-the-scenes data bindings are completed
            // immediately as opposed to being deferred to a later on the UI thread which frequently occurs
            // too late and prevents the login process from actually working.
            PasswordBox passwordBox = (PasswordBox)sender;
            // Requires the Password binding set in XAML; without it UpdateSource throws.
            BindingExpression bindingExpression = passwordBox.GetBindingExpression(PasswordBox.PasswordProperty);
            bindingExpression.UpdateSource();

            UpdateLoginButtonState();
        }

        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter starts login only when the login button is enabled, so incomplete data is not
            // sent.
            if (e.Key == Key.Enter && this.LoginButton.IsEnabled)
            {
                LoginViewModel viewModel = (LoginViewModel)this.DataContext;
                if (viewModel != null)
                {
                    viewModel.Login();
                }
            }
        }
    }
}
