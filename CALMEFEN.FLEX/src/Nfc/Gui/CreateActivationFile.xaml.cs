/*
 * A dialog that builds a signed activation token from a user name, desktop password, private key
 * and administrator flag, then writes it as camel-case JSON to a file the user picks. The window
 * is its own DataContext. Each input setter also raises CanGenerate, so anything bound to it is
 * re-evaluated. The password boxes feed DesktopPassword and PrivateKey through change handlers.
 * Loading a user registration file fills in the user name and a password hash, and flags that
 * value as already hashed for the token service.
 */
using Microsoft.Win32;
using CalmeFen.Authentication;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System;
using System.Reflection;
using TokenService = CalmeFen.Authentication.TokenService;
using PasswordService = CalmeFen.Authentication.PasswordService;

namespace CalmeFen.Nfc.Gui
{
    /// <summary>
    /// Interaction logic for CreateActivationFile.xaml
    /// </summary>
    [SuppressMessage("ReSharper", "CheckNamespace")]
    [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
    [SuppressMessage("ReSharper", "UnassignedField.Global")]
    public partial class CreateActivationFile : INotifyPropertyChanged
    {
        private string userName;
        private string privateKey;
        private string desktopPassword;
        /// <summary>
        /// True when DesktopPassword holds a hash loaded from a registration file rather than typed
        /// text. It is passed to Generate.
        /// </summary>
        private bool isDesktopPasswordHashed;

        public CreateActivationFile()
        {
            Title = App.Name + " Create Activation File " + Assembly.GetExecutingAssembly().GetName().Version;
            InitializeComponent();
            // Set after InitializeComponent so the XAML bindings resolve against this window's
            // properties.
            DataContext = this;
        }

        public string UserName
        {
            get => userName;
            set
            {
                // The equality guard keeps PropertyChanged from being raised when the value has
                // not changed.
                if (value == userName) return;
                userName = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanGenerate));
            }
        }

        /// <summary>
        /// Example: an 11-character password gives false, and a 12-character one passes if the
        /// other two fields are filled. A hash loaded from a registration file must also pass this
        /// length check.
        /// </summary>
        public bool CanGenerate =>
            !string.IsNullOrWhiteSpace(UserName) &&
            !string.IsNullOrWhiteSpace(DesktopPassword) &&
            DesktopPassword.Length >= 12 &&
            !string.IsNullOrWhiteSpace(PrivateKey);

        public string PrivateKey
        {
            get => privateKey;
            set
            {
                if (value == privateKey) return;
                privateKey = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanGenerate));
            }
        }

        public string DesktopPassword
        {
            get => desktopPassword;
            set
            {
                if (value == desktopPassword) return;
                desktopPassword = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanGenerate));
            }
        }

        public bool IsDesktopPasswordHashed
        {
            get => isDesktopPasswordHashed;
            set
            {
                if (value == isDesktopPasswordHashed) return;
                isDesktopPasswordHashed = value;
                OnPropertyChanged();
            }
        }

        public void Create(object sender, RoutedEventArgs e)
        {
            var path = MainWindow.GetSaveFileName(App.Name + " Activation File (*.json)|*.json");
            // A null path ends the method without generating or writing anything.
            if (path is null) return;

            var tokenService = new TokenService(new PasswordService());
            // An unchecked or indeterminate administrator box both count as false through
            // GetValueOrDefault.
            var signedToken  = tokenService.Generate(DesktopPassword, UserName, PrivateKey, IsAdministratorCheckBox.IsChecked.GetValueOrDefault(), IsDesktopPasswordHashed);
            // Camel-case naming writes the token's property names with a lower-case first letter.
            var json         = JsonSerializer.Serialize(signedToken, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
            File.WriteAllText(path, json);
            // Reached only when Generate and WriteAllText succeed, because any exception they
            // throw leaves the window open.
            Close();
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            // WPF allows DialogResult to be set only on a window shown with ShowDialog.
            DialogResult = false;
            Close();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// PasswordBox.Password is not a dependency property and cannot be bound. These handlers
        /// copy it into the properties that feed CanGenerate. A password typed in is plain text, so
        /// it is no longer flagged as a loaded hash.
        /// </summary>
        private void OnDesktopPasswordChanged(object sender, RoutedEventArgs e)
        {
            // The null-forgiving cast requires this handler to be attached only to a PasswordBox.
            DesktopPassword = (sender as PasswordBox)!.Password;
            IsDesktopPasswordHashed = false;
        }

        private void OnPrivateKeyChanged(object sender, RoutedEventArgs e)
        {
            PrivateKey = (sender as PasswordBox)!.Password;
        }

        private void LoadRegistration(object sender, RoutedEventArgs e)
        {
            var path = MainWindow.SelectFile(false, App.Name + " User Registration File (*.json)|*.json");
            if (path is null) return;
            // File read errors propagate, because only JsonException is caught below.
            var json         = File.ReadAllText(path);
            Registration? registration = null;
            try
            {
                // Case-insensitive matching lets property names such as "userName" or "UserName"
                // map onto Registration.
                registration = JsonSerializer.Deserialize<Registration>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (JsonException)
            {
            }
            // Both a user name and a password hash are required. Otherwise, as for a file that is
            // not such JSON or holds null, no field is changed.
            if (string.IsNullOrWhiteSpace(registration?.UserName) || string.IsNullOrWhiteSpace(registration.DesktopPasswordHash))
            {
                MessageBox.Show("The registration file is not valid.", "Invalid Registration File", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Setting UserName through the property raises its change notifications and updates
            // CanGenerate.
            UserName                    = registration.UserName;
            // Setting Password raises PasswordChanged, which updates DesktopPassword and clears the
            // flag. The value is then flagged as already hashed for Generate.
            DesktopPasswordBox.Password = registration.DesktopPasswordHash;
            IsDesktopPasswordHashed     = true;
        }
    }
}
