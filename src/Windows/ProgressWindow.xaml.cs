/*
 * Modal progress display that worker code updates from any thread and that lets the user request
 * cancellation through a shared token.
 */
using System;
using System.Windows;

namespace GreenPDF.Windows
{
    public partial class ProgressWindow : Window
    {
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Workers must check this token themselves; the Cancel button only signals it and does not
        /// stop anything.
        /// </summary>
        public CancellationToken Token => _cts.Token;

        public ProgressWindow(string title)
        {
            InitializeComponent();
            Title = title;
        }

        public void SetProgress(int done, int total, string status)
        {
            // Invoke marshals the update onto the UI thread and blocks the caller until it has
            // run.
            Dispatcher.Invoke(() =>
            {
                // A total of 0 becomes a maximum of 1, and done is capped at total, so done 7 of
                // total 5 shows a full bar.
                Bar.Maximum = Math.Max(1, total);
                Bar.Value = Math.Min(done, total);
                StatusText.Text = status;
            });
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            StatusText.Text = "Cancelling...";
            _cts.Cancel();
        }
    }
}
