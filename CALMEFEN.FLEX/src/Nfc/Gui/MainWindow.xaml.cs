/*
 * Lets the user load a signed configuration package, then read, edit and write the device's field
 * values over a serial link and run the device's other commands. The window is its own
 * DataContext, and FieldValues, rebuilt from Fields plus a byte array, is the state that loading,
 * Read and Write replace. LoadConfiguration must come before Read or Write, because Fields decides
 * which values are built from the device's bytes. Connect must come before any device command,
 * since every one goes through the Telegrapher property. Per-user settings live in one JSON file
 * that other windows reach through LoadSetting and SaveSetting.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CALMEFEN.FLEX;
using CalmeFen.Authentication;
using CalmeFen.Nfc.Gui.USB;
using CsvHelper;
using Microsoft.Win32;

namespace CalmeFen.Nfc.Gui
{
    /// <summary>
    /// Holds the loaded configuration package's fields and their values, and runs each job from its
    /// menu item.
    /// </summary>
    public partial class MainWindow : INotifyPropertyChanged
    {
        /// <summary>
        /// Lines starting with this are left out of the hashed text, and the last such line gives
        /// the signature, so "#Signature: abc " yields "abc".
        /// </summary>
        private const string SignaturePrefix = "#Signature:";

        /// <summary>
        /// One settings file per user under the roaming application data folder, in a folder named
        /// after App.Name.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), App.Name, "Settings.json");

        private readonly string UserName;
        /// <summary>
        /// Null until Connect builds one; each Connect disposes and replaces it, and closing the
        /// window disposes it.
        /// </summary>
        private Telegrapher? telegrapher;
        /// <summary>
        /// Replaced on each LoadConfiguration, so before any package is loaded GetFieldValues gives
        /// an empty list.
        /// </summary>
        private List<Field> Fields = new();
        private List<FieldValue> fieldValues = new();

        /// <summary>
        /// DataContext is set to this window so its properties can be bound. Window geometry is
        /// restored and saved under the same key, nameof(MainWindow).
        /// </summary>
        public MainWindow(string userName)
        {
            Title = App.Name + " - " + userName;
            UserName = userName;
            InitializeComponent();
            DataContext = this;
            WindowConfiguration.RestoreWindowConfiguration(nameof(MainWindow), this);
            Closing += (_, _) => WindowConfiguration.SaveWindowConfiguration(nameof(MainWindow), this);
            Closed += (_, _) => telegrapher?.Dispose();
        }

        // ------------------------------------------------
        #region Properties
        // ------------------------------------------------

        /// <summary>
        /// Null until the console window is opened and again once it is closed.
        /// </summary>
        public ConsoleWindow? ConsoleWindow { get; private set; }

        public bool IsAdministrator => App.IsAdministrator;

        /// <summary>
        /// Read once when the window is built, so a port added later is not listed.
        /// </summary>
        public string[] PortNames { get; } = SerialPort.GetPortNames();

        /// <summary>
        /// Null until a port is chosen; Connect refuses to run without one.
        /// </summary>
        public string? PortName { get; set; }

        public List<FieldValue> FieldValues
        {
            get => fieldValues;
            // VisibleFieldValues is derived from this list, so it is the property announced when
            // the list is replaced.
            private set
            {
                fieldValues = value;
                OnPropertyChanged(nameof(VisibleFieldValues));
            }
        }

        /// <summary>
        /// Filtered again on each get, so it always follows the current list.
        /// </summary>
        public IEnumerable<FieldValue> VisibleFieldValues => FieldValues.Where(x => x.Field.IsVisible);

        /// <summary>
        /// Every device handler goes through this, so a command before Connect fails with this
        /// message instead of a null reference.
        /// </summary>
        private Telegrapher Telegrapher => telegrapher ?? throw new InvalidOperationException("Connect to the device first.");

        // ------------------------------------------------
        #endregion
        // ------------------------------------------------

        // ------------------------------------------------
        #region Configuration Package
        // ------------------------------------------------

        /// <summary>
        /// Reads the fields of a configuration package. Its signature is checked against the
        /// organisation's public key unless the package is about to be signed.
        /// </summary>
        public void LoadConfiguration(string path, bool isBeingSigned)
        {
            var lines = File.ReadAllLines(path);
            if (lines.Length == 0) throw new EmptyFileException(path);

            // The text is rebuilt the way the signing window hashes it: every line but the
            // signature lines, each with a new line.
            var text = string.Concat(lines.Where(x => !x.StartsWith(SignaturePrefix)).Select(x => x + Environment.NewLine));

            // While the package is being signed, it has no valid signature yet, so the check is
            // skipped.
            if (!isBeingSigned)
            {
                var signature = lines.LastOrDefault(x => x.StartsWith(SignaturePrefix))?[SignaturePrefix.Length..].Trim();
                // The package is refused when it has no signature line or the check fails against
                // the PublicKey entry in appSettings.json.
                if (signature is null || !SigningService.Verify(signature, HashingService.Hash(text), App.Configuration["PublicKey"]!))
                {
                    throw new InvalidOperationException($"The configuration package '{path}' is not signed by this organisation.");
                }
            }

            // Parsing the rebuilt text rather than the file means signature lines never reach the
            // CSV reader.
            using var csv = new CsvReader(new StringReader(text), CultureInfo.InvariantCulture);
            Fields = csv.GetRecords<Field>().ToList();
            // With no bytes, each FieldValue takes nothing from them, so every Value starts at 0
            // until Read.
            FieldValues = GetFieldValues(Array.Empty<byte>());
        }

        /// <summary>
        /// A field at Index 2 needing 2 bytes, over bytes 00 00 01 2C, gets Value 0x012C = 300.
        /// </summary>
        private List<FieldValue> GetFieldValues(byte[] bytes) => Fields.Select(x => new FieldValue(x, bytes)).ToList();

        private void OpenConfiguration(object sender, RoutedEventArgs e)
        {
            var path = SelectFile(false, App.Name + " Configuration Package (*.csv)|*.csv");
            // A cancelled dialog leaves the current fields and values as they are.
            if (path is null) return;
            LoadConfiguration(path, false);
        }

        // ------------------------------------------------
        #endregion
        // ------------------------------------------------

        // ------------------------------------------------
        #region Device
        // ------------------------------------------------

        private async void Connect(object sender, RoutedEventArgs e)
        {
            // The old link is dropped before PortName is checked, so a refused Connect leaves no
            // link behind.
            telegrapher?.Dispose();
            telegrapher = null;
            if (PortName is null) throw new InvalidOperationException("Choose a serial port first.");
            telegrapher = new Telegrapher(UserName, PortName, new Logger(), shouldAcceptTagStatusTelegrams: false, App.Configuration);
            await telegrapher.Connect();
            // Shown only after Connect completes without throwing.
            MessageBox.Show($"Connected on {PortName}.", App.Name);
        }

        private async void Read(object sender, RoutedEventArgs e)
        {
            // The whole list is replaced, so edits not yet written are lost.
            FieldValues = GetFieldValues(await Telegrapher.Read());
        }

        /// <summary>
        /// Writes the edited values, shows what the device holds afterwards and, once the user
        /// accepts it, seals the values with their hash.
        /// </summary>
        private async void Write(object sender, RoutedEventArgs e)
        {
            // The values are built from the bytes that Send returns.
            var readBack = GetFieldValues(await FieldValueTelegrapher.Send(FieldValues, Telegrapher));
            var isAccepted = new ReconciliationWindow(FieldValues, readBack) { Owner = this }.ShowDialog() == true;
            // The read-back values replace the edited ones whether or not the user accepts them.
            FieldValues = readBack;
            // Only accepted values are sealed, and the hash is written from what the device
            // reported, not from the edits.
            if (isAccepted) await FieldValueTelegrapher.WriteHash(readBack, Telegrapher);
        }

        private async void SetClock(object sender, RoutedEventArgs e)
        {
            new RealTimeClockWindow(await Telegrapher.SetClock()) { Owner = this }.ShowDialog();
        }

        private async void GetTime(object sender, RoutedEventArgs e)
        {
            // A null time becomes an error.
            var time = await Telegrapher.GetTime() ?? throw new InvalidOperationException("The time could not be retrieved.");
            new RealTimeClockWindow(time) { Owner = this }.ShowDialog();
        }

        private async void ReadLogs(object sender, RoutedEventArgs e)
        {
            var logs = await Telegrapher.GetLogs();
            // Opening the console first guarantees ConsoleWindow is set, either to the existing
            // window or to a new one, so the dereference below cannot be null.
            OpenConsole(sender, e);
            foreach (var log in logs) ConsoleWindow!.WriteLine(log.ToString(), Brushes.Black);
        }

        private async void EnableDebug(object sender, RoutedEventArgs e) => await Telegrapher.EnableDebug();

        private async void DisableDebug(object sender, RoutedEventArgs e) => await Telegrapher.DisableDebug();

        private async void Reset(object sender, RoutedEventArgs e)
        {
            // A false result becomes an error.
            if (!await Telegrapher.Reset()) throw new InvalidOperationException("The device could not be reset.");
        }

        // ------------------------------------------------
        #endregion
        // ------------------------------------------------

        // ------------------------------------------------
        #region Windows
        // ------------------------------------------------

        private void ShowReactionTime(object sender, RoutedEventArgs e)
        {
            // The window receives the same FieldValue objects this window holds.
            new ReactionTimeWindow(FieldValues) { Owner = this }.ShowDialog();
        }

        private void OpenConsole(object sender, RoutedEventArgs e)
        {
            // Only one console exists at a time, and a second request brings it to the front.
            if (ConsoleWindow is not null)
            {
                ConsoleWindow.Activate();
                return;
            }

            var consoleWindow = new ConsoleWindow();
            WindowConfiguration.RestoreWindowConfiguration(nameof(ConsoleWindow), consoleWindow);
            consoleWindow.Closing += (_, _) => WindowConfiguration.SaveWindowConfiguration(nameof(ConsoleWindow), consoleWindow);
            // Clearing the property on Closed lets the next request create a fresh console.
            consoleWindow.Closed += (_, _) => ConsoleWindow = null;
            ConsoleWindow = consoleWindow;
            consoleWindow.Show();
        }

        private void DisplayTelegrams(object sender, RoutedEventArgs e)
        {
            // The menu item's check state is copied into the app-wide flag.
            App.ShouldDisplayTelegramsForAdministrators = ((MenuItem)sender).IsChecked;
        }

        private void ShowSignConfiguration(object sender, RoutedEventArgs e)
        {
            new SignConfigurationWindow { Owner = this }.ShowDialog();
        }

        private void ShowCreateActivationFile(object sender, RoutedEventArgs e)
        {
            new CreateActivationFile { Owner = this }.ShowDialog();
        }

        // ------------------------------------------------
        #endregion
        // ------------------------------------------------

        // ------------------------------------------------
        #region Files and Settings
        // ------------------------------------------------

        public static string? GetSaveFileName(string filter) => SelectFile(true, filter);

        /// <summary>
        /// Returns null when the dialog is cancelled.
        /// </summary>
        public static string? SelectFile(bool save, string filter)
        {
            FileDialog dialog = save ? new SaveFileDialog() : new OpenFileDialog();
            dialog.Filter = filter;
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        /// <summary>
        /// Settings are kept per user, as one JSON object of names and values.
        /// </summary>
        public static string? LoadSetting(string name) => ReadSettings().GetValueOrDefault(name);

        /// <summary>
        /// Reads the whole file, sets one entry and writes it all back. CreateDirectory is needed
        /// for the first save, when the folder does not exist.
        /// </summary>
        public static void SaveSetting(string value, string name)
        {
            var settings = ReadSettings();
            settings[name] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));
        }

        /// <summary>
        /// A missing file, or a file holding JSON null, gives an empty set of settings.
        /// </summary>
        private static Dictionary<string, string> ReadSettings() => File.Exists(SettingsPath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SettingsPath)) ?? new()
            : new();

        // ------------------------------------------------
        #endregion
        // ------------------------------------------------

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
