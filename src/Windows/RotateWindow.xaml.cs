/*
 * Asks for a rotation angle and, in custom mode, a page-range text, which the caller reads after a
 * true dialog result.
 */
using System.Windows;

namespace GreenPDF.Windows
{
    public partial class RotateWindow : Window
    {
        /// <summary>
        /// Parses the selected combo item's text as an integer, so every item's content must be a
        /// plain number and an item must be selected.
        /// </summary>
        public int SelectedAngle => int.Parse(((System.Windows.Controls.ComboBoxItem)AngleCombo.SelectedItem).Content.ToString());
        public string RangesText => RangesBox.Text;

        public RotateWindow(bool custom)
        {
            InitializeComponent();
            // Only the custom mode shows the ranges panel, and it enlarges the window to fit it.
            if (custom)
            {
                RangesPanel.Visibility = Visibility.Visible;
                Height = 300;
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
