/*
 * Shows the license text shipped next to the executable, with third-party notices appended when
 * that file is there. Both files are read from the application's base directory, and any read
 * error replaces the whole text with an error message.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace GreenPDF.Windows
{
    public partial class LicenseWindow : Window
    {
        public LicenseWindow()
        {
            InitializeComponent();
            try
            {
                string appDir = AppContext.BaseDirectory;
                var license = Path.Combine(appDir, "LICENSE.txt");
                // A missing license file gives a placeholder line instead of an error, so any
                // notices can still be shown beneath it.
                string text = File.Exists(license) ? File.ReadAllText(license) : "LICENSE.txt not found.";

                var notices = Path.Combine(appDir, "THIRD-PARTY-NOTICES.txt");
                // Notices are optional and are left out silently when absent, set apart from the
                // license by a rule of 60 '=' characters.
                if (File.Exists(notices))
                    text += "\n\n" + new string('=', 60) + "\n\n" + File.ReadAllText(notices);

                LicenseText.Text = text;
            }
            catch (Exception ex)
            { LicenseText.Text = "Unable to load license files: " + ex.Message; }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
