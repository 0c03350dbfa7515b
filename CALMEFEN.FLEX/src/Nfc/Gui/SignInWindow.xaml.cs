/*
 * Asks for a user name, a desktop password and an activation file, pre-filling the file last used
 * with success. SignIn reads the file's signed token, gets the hashed credentials with the public
 * key from appSettings.json, and checks the typed password and user name against them. On success
 * it records the administrator flag and saves the file's path. Setting DialogResult then closes
 * the window, which lets App.OnStartup open the main window. Any exception on the way is shown to
 * the user, and the window stays open.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using CalmeFen.Authentication;

namespace CalmeFen.Nfc.Gui
{
    /// <summary>
    /// Verifies the user name and desktop password against an activation file signed with the
    /// organisation's key; only then does the program go on.
    /// </summary>
    public partial class SignInWindow : INotifyPropertyChanged
    {
        private const string ActivationFileSetting = "ActivationFile";

        private string userName = "";
        /// <summary>
        /// Null on first use, until one sign-in has succeeded and saved the path.
        /// </summary>
        private string? activationFilePath = MainWindow.LoadSetting(ActivationFileSetting);
        private string desktopPassword = "";

        public SignInWindow()
        {
            Title = App.Name + " Sign In";
            InitializeComponent();
            DataContext = this;
        }

        public string UserName
        {
            get => userName;
            set
            {
                if (value == userName) return;
                userName = value;
                OnPropertyChanged();
            }
        }

        public string? ActivationFilePath
        {
            get => activationFilePath;
            set
            {
                if (value == activationFilePath) return;
                activationFilePath = value;
                OnPropertyChanged();
            }
        }

        private void SelectActivationFile(object sender, RoutedEventArgs e)
        {
            // Cancelling the dialog keeps the previous path.
            ActivationFilePath = MainWindow.SelectFile(false, App.Name + " Activation File (*.json)|*.json") ?? ActivationFilePath;
        }

        /// <summary>
        /// Any refusal, a wrong password or user name, a file not signed with the organisation's
        /// key or a missing key, keeps the user here.
        /// </summary>
        private void SignIn(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no file chosen, the path is null and File.ReadAllText throws; the catch
                // reports that like any other refusal.
                var json = File.ReadAllText(ActivationFilePath!);
                // Case-insensitive names let keys such as "token" and "signature" fill the record.
                var signedToken = JsonSerializer.Deserialize<SignedToken>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
                var credentials = TokenService.GetHashedCredentials(signedToken, App.Configuration["PublicKey"]!);
                if (!new TokenService(new PasswordService()).Verify(desktopPassword, UserName, credentials))
                {
                    throw new UnauthorizedAccessException("The user name or desktop password is not valid.");
                }

                // Reached only when verification has passed.
                App.IsAdministrator = credentials.IsAdministrator;
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "Sign In Refused", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Saved only after success, so the next sign-in pre-fills a file that worked.
            MainWindow.SaveSetting(ActivationFilePath!, ActivationFileSetting);
            // Setting DialogResult to true closes the dialog and makes ShowDialog return true in
            // App.OnStartup.
            DialogResult = true;
        }

        /// <summary>
        /// PasswordBox.Password cannot be bound, so this handler copies it in.
        /// </summary>
        private void OnDesktopPasswordChanged(object sender, RoutedEventArgs e)
        {
            desktopPassword = ((PasswordBox)sender).Password;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
