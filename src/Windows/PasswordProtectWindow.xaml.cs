/*
 * Collects a required user password, an optional owner password and a set of permission flags for
 * protecting a PDF. The properties carry meaningful values only after OK sets DialogResult to
 * true.
 */
using System.Windows;
using GreenPDF.Services;

namespace GreenPDF.Windows
{
    public partial class PasswordProtectWindow : Window
    {
        public string OwnerPassword { get; private set; }
        public string UserPassword { get; private set; } = "";
        /// <summary>
        /// Stays All until OK rebuilds it from the checkboxes, so callers should read it only after
        /// a true dialog result.
        /// </summary>
        public PdfPermissions Permissions { get; private set; } = PdfPermissions.All;

        public PasswordProtectWindow()
        {
            InitializeComponent();
            UserPwBox.Focus();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // An empty user password keeps the dialog open, so a true result always comes with a
            // non-empty user password.
            if (string.IsNullOrEmpty(UserPwBox.Password))
            {
                MessageBox.Show(this, "A user password is required.", "Set Password",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            UserPassword = UserPwBox.Password;
            // A blank owner field becomes null rather than an empty string, leaving the caller to
            // decide the owner password.
            OwnerPassword = string.IsNullOrEmpty(OwnerPwBox.Password) ? null : OwnerPwBox.Password;

            // Starts from None and ORs in one flag per ticked box; for example, ticking only print
            // and copy gives Print | ExtractContent.
            PdfPermissions p = PdfPermissions.None;
            if (PermitPrintCheck.IsChecked == true)    p |= PdfPermissions.Print;
            if (PermitCopyCheck.IsChecked == true)     p |= PdfPermissions.ExtractContent;
            if (PermitModifyCheck.IsChecked == true)   p |= PdfPermissions.Modify;
            if (PermitAnnotateCheck.IsChecked == true) p |= PdfPermissions.Annotations;
            if (PermitFormsCheck.IsChecked == true)    p |= PdfPermissions.FormsFill;
            Permissions = p;

            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
