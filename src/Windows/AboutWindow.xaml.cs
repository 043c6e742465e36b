/*
 * Shows the About dialog with the program's version filled in; its button closes it.
 */
using System.Windows;

namespace GreenPDF.Windows
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            VersionText.Text = $"Version {App.AppVersion}";
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
