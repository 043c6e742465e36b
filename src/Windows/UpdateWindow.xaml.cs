/*
 * Offers an available update, showing its version against the running version plus optional
 * release notes, and reports whether the user chose to install it.
 */
using System.Windows;
using GreenPDF.Services;

namespace GreenPDF.Windows
{
    public partial class UpdateWindow : Window
    {
        /// <summary>
        /// True only when the dialog closed through Install; Later or closing the window leaves it
        /// false.
        /// </summary>
        public bool Install { get; private set; }

        public UpdateWindow(UpdateInfo info)
        {
            InitializeComponent();
            VersionText.Text = $"GreenPDF {info.Version} is available — you're running {App.AppVersion}.";
            // Notes consisting only of whitespace are treated as absent, so the notes area stays
            // hidden.
            if (!string.IsNullOrWhiteSpace(info.Notes))
            {
                NotesBox.Visibility = Visibility.Visible;
                NotesText.Text = info.Notes;
            }
        }

        private void Install_Click(object sender, RoutedEventArgs e) { Install = true; DialogResult = true; }
        private void Later_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
