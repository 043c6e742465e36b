/*
 * Single-line prompt dialog that shows either a plain text box or a masked password box. Static
 * helpers open it modally and turn cancel into null; AskInt keeps reopening it until the entry
 * parses within bounds.
 */
using System.Windows;

namespace GreenPDF.Windows
{
    public partial class SimpleInputWindow : Window
    {
        public string Value { get; private set; } = "";

        public SimpleInputWindow(string title, string prompt, bool password = false)
        {
            InitializeComponent();
            Title = title;
            PromptText.Text = prompt;
            // Password mode hides the text box; OK later checks which box is visible to know which
            // one to read.
            if (password)
            {
                InputBox.Visibility = Visibility.Collapsed;
                PasswordBox.Visibility = Visibility.Visible;
                PasswordBox.Focus();
                return;
            }
            InputBox.Focus();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Value = PasswordBox.Visibility == Visibility.Visible ? PasswordBox.Password : InputBox.Text;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        public static string Ask(Window owner, string title, string prompt)
        {
            var win = new SimpleInputWindow(title, prompt) { Owner = owner };
            // Cancel and closing the window both return null, while OK on an empty box returns an
            // empty string.
            if (win.ShowDialog() != true) return null;
            return win.Value;
        }

        public static string AskPassword(Window owner, string title, string prompt)
        {
            var win = new SimpleInputWindow(title, prompt, true) { Owner = owner };
            if (win.ShowDialog() != true) return null;
            // An empty password is treated like a cancel, so null means either case and a non-null
            // result is never empty.
            if (!string.IsNullOrEmpty(win.Value)) return win.Value;
            return null;
        }

        public static int? AskInt(Window owner, string title, string prompt, int value, int min, int max)
        {
            // The text carries over between attempts, so a rejected entry reappears for editing
            // instead of resetting to the starting value.
            string text = value.ToString();
            while (true)
            {
                var win = new SimpleInputWindow(title, prompt) { Owner = owner };
                win.InputBox.Text = text;
                if (win.ShowDialog() != true) return null;
                text = win.InputBox.Text;
                // Both bounds are inclusive: with min 1 and max 10, "10" is returned, while "12"
                // or "abc" shows the warning and the loop reopens a new dialog.
                if (int.TryParse(text, out int v) && v >= min && v <= max) return v;
                MessageBox.Show(win, $"Please enter a number between {min} and {max}.", title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
