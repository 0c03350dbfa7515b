/*
 * Dialog that takes a private key from a password box and signs a configuration CSV. On sign, it
 * asks for a file and loads it through the owner, which must be a MainWindow. It then rereads the
 * file without any "#Signature:" lines, hashes and signs that text, and rewrites the file with one
 * signature line at the end.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using CalmeFen.Authentication;

namespace CalmeFen.Nfc.Gui
{
    public partial class SignConfigurationWindow : INotifyPropertyChanged
    {
        private string privateKey;

        public SignConfigurationWindow()
        {
            InitializeComponent();
            DataContext = this;
        }

        /// <summary>
        /// Enables signing only once a non-blank key has been entered.
        /// </summary>
        public bool CanSignConfiguration => !string.IsNullOrWhiteSpace(PrivateKey);

        public string PrivateKey
        {
            get => privateKey;
            set
            {
                if (value == privateKey) return;
                privateKey = value;
                OnPropertyChanged();
                // CanSignConfiguration has no setter, so its change is raised here to re-evaluate
                // bound controls.
                OnPropertyChanged(nameof(CanSignConfiguration));
            }
        }

        public void SignConfiguration(object sender, RoutedEventArgs e)
        {
            var filePath = MainWindow.SelectFile(save: true, filter: App.Name + " Configuration Package (*.csv)|*.csv");
            // Null means the user cancelled the file dialog.
            if (filePath == null) return;

            ((MainWindow)Owner).LoadConfiguration(filePath, true);
            var file = new FileInfo(filePath);
            var builder = new StringBuilder();

            StreamReader reader;
            try
            {
                // Only IOException is caught, and only when opening; the user is told and nothing
                // is signed.
                reader = file.OpenText();
            }
            catch (IOException)
            {
                MessageBox.Show($"The file '{file.FullName}' could not be opened. Check that there is no other application that has a lock on it. Excel's Save As CSV feature will hold a lock on the new CSV for example.", "File Could not be Opened", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            using (reader)
            {
                while (true)
                {
                    var line = reader.ReadLine();
                    if (line == null) break;
                    // Dropping earlier signature lines lets a file be signed again without hashing
                    // its old signature. AppendLine rewrites every kept line with
                    // Environment.NewLine endings.
                    if (!line.StartsWith("#Signature:")) builder.AppendLine(line);
                }
            }

            var text = builder.ToString();
            // The signed text is exactly what is written back below.
            var signature = SigningService.Sign(HashingService.Hash(text), PrivateKey);

            // CreateText overwrites the file, leaving the kept text followed by the new signature
            // line.
            using var writer = file.CreateText();
            writer.Write(text);
            writer.WriteLine("#Signature: " + signature);
            Close();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new(propertyName));
        }

        private void OnPrivateKeyChanged(object sender, RoutedEventArgs _)
        {
            // PasswordBox.Password cannot be data-bound, so this handler copies it into
            // PrivateKey.
            PrivateKey = ((PasswordBox)sender).Password;
        }
    }
}
