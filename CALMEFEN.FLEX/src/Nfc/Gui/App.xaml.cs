using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Configuration;

namespace CalmeFen.Nfc.Gui
{
    public partial class App
    {
        public const string Name = "CALMEFEN FLEX";

        /// <summary>
        /// Set by the sign-in window from the verified activation file.
        /// </summary>
        public static bool IsAdministrator { get; set; }

        public static bool ShouldDisplayTelegramsForAdministrators { get; set; }

        /// <summary>
        /// The settings in appSettings.json beside the program.
        /// </summary>
        public static IConfiguration Configuration { get; } = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appSettings.json"))
            .Build();

        /// <summary>
        /// The main window opens only once the sign-in window has verified the user.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var signInWindow = new SignInWindow();
            if (signInWindow.ShowDialog() != true)
            {
                Shutdown();
                return;
            }

            MainWindow = new MainWindow(signInWindow.UserName);
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            MainWindow.Show();
        }

        private void ShowUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(e.Exception.Message, Name, MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        }
    }
}
