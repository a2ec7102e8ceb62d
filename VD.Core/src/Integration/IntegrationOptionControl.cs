using System;
using System.Windows;
using System.Windows.Controls;
using NLog;
using VD.Core.ErrorManagement;

namespace VD.Core.Integration
{
    /// <summary>
    /// The settings page of one service (WindowSettings shows it as a tab's content): user name,
    /// password, a sign-in button and the sign-in state. The logic is the wrapped
    /// <see cref="IntegrationAccount"/>.
    /// </summary>
    public abstract class IntegrationOptionControl : UserControl, IAccountIntegrationOption
    {
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly IntegrationAccount account;
        private readonly TextBox txtUserName = new TextBox { Margin = new Thickness(0, 0, 0, 6) };
        private readonly PasswordBox txtPassword = new PasswordBox { Margin = new Thickness(0, 0, 0, 6) };
        private readonly TextBlock txtState = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        private bool syncing;

        protected IntegrationOptionControl(IntegrationAccount account)
        {
            this.account = account;
            Button btnLogIn = new Button { Content = "Sign in", HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 75 };
            btnLogIn.Click += (sender, e) => LogIn();
            txtUserName.TextChanged += (sender, e) => CredentialsChanged();
            txtPassword.PasswordChanged += (sender, e) => CredentialsChanged();
            StackPanel panel = new StackPanel { Margin = new Thickness(8), MaxWidth = 300, HorizontalAlignment = HorizontalAlignment.Left };
            panel.Children.Add(new Label { Content = "User name" });
            panel.Children.Add(txtUserName);
            panel.Children.Add(new Label { Content = "Password" });
            panel.Children.Add(txtPassword);
            panel.Children.Add(btnLogIn);
            panel.Children.Add(txtState);
            Content = panel;
            SyncState();
        }

        public IntegrationSettings ItegrationSettings
        {
            get { return account.ItegrationSettings; }
        }

        public bool IsAuthorizable
        {
            get { return account.IsAuthorizable; }
        }

        public bool IsLoggedIn
        {
            get { return account.IsLoggedIn; }
        }

        public bool IsConnectionReady
        {
            get { return account.IsConnectionReady; }
        }

        /// <summary>
        /// Signs in; a refusal is shown on the page instead of being thrown (the settings window
        /// calls this without a handler). May be called from any thread.
        /// </summary>
        public void LogIn()
        {
            string error = null;
            try
            {
                account.LogIn();
            }
            catch (TelmeLinException ex)
            {
                logger.DebugException("Sign-in failed", ex);
                error = ex.Message;
            }
            Dispatcher.BeginInvoke(new Action(() => ShowState(error)));
        }

        /// <summary>
        /// Shows the stored credentials and the sign-in state.
        /// </summary>
        public void SyncState()
        {
            account.SyncState();
            syncing = true;
            txtUserName.Text = ItegrationSettings.UserName ?? string.Empty;
            txtPassword.Password = ItegrationSettings.Password ?? string.Empty;
            syncing = false;
            ShowState(null);
        }

        private void CredentialsChanged()
        {
            if (!syncing)
            {
                account.SetCredentials(txtUserName.Text, txtPassword.Password);
                ShowState(null);
            }
        }

        private void ShowState(string error)
        {
            txtState.Text = error ?? (IsLoggedIn ? "Signed in as " + ItegrationSettings.UserName + "." : "Not signed in.");
        }
    }
}
