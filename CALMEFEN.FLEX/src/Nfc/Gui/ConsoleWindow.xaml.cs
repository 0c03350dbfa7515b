using System.Windows.Documents;
using System.Windows.Media;

namespace CalmeFen.Nfc.Gui
{
    /// <summary>
    /// Shows the device's text output, telegrams, logs and errors, one coloured line each.
    /// </summary>
    public partial class ConsoleWindow
    {
        public ConsoleWindow()
        {
            Title = App.Name + " Console";
            InitializeComponent();
        }

        public void WriteLine(string text, Brush brush)
        {
            Output.Inlines.Add(new Run(text + Environment.NewLine) { Foreground = brush });
            Scroller.ScrollToEnd();
        }
    }
}
