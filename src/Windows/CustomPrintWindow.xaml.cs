/*
 * A WPF print dialog for one PDF file. It lists the installed printers and their paper sizes, and
 * remembers the last printer and paper in small JSON files. It reads the page count, asking for a
 * password when needed, and picks paper and orientation from the first page. It shows a debounced,
 * cancellable preview of one sheet at a time, built by PrintLayoutEngine. The constructor fills
 * the printer list before Loaded, while InitDocumentAsync sets _pageCount, which any preview
 * needs. The winspool DocumentProperties dialog fills an unmanaged DEVMODE buffer that this window
 * owns, and PrintService's Progress and Completed events drive a ProgressWindow during the job.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GreenPDF.Controls;
using GreenPDF.Services;

namespace GreenPDF.Windows
{
    public partial class CustomPrintWindow : Window
    {
        /// <summary>
        /// These files are read and written through SmallJsonFile under the keys "printer_name" and
        /// "paper_size", so the choices are remembered between runs.
        /// </summary>
        private const string LastPrinterFile = "last_printer.json";
        private const string LastPaperFile = "last_paper.json";

        /// <summary>
        /// These are fMode flags and a result code for DocumentProperties. Advanced_Click always
        /// requests the output buffer and the prompt, and adds DM_IN_BUFFER only when an earlier
        /// DEVMODE exists to seed the dialog. IDOK is the return value when the user accepts.
        /// </summary>
        private const int DM_OUT_BUFFER = 2;
        private const int DM_IN_PROMPT = 4;
        private const int DM_IN_BUFFER = 8;
        private const int IDOK = 1;

        [DllImport("winspool.drv", EntryPoint = "OpenPrinter", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        /// <summary>
        /// DocumentProperties is called twice: first with fMode 0 and null buffers, which returns
        /// the required DEVMODE size, then with a buffer of that size to show the dialog.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "DocumentProperties", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int DocumentProperties(IntPtr hwnd, IntPtr hPrinter, string pDeviceName, IntPtr pDevModeOutput, IntPtr pDevModeInput, int fMode);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        private readonly string _pdfPath;
        private readonly PrintService _printService = new();
        /// <summary>
        /// This stays null until the user enters a password in InitDocumentAsync. It is then passed
        /// to every page-size, render and print call.
        /// </summary>
        private string? _password;
        private int _pageCount;
        private readonly int _currentViewerPage;
        /// <summary>
        /// This is an unmanaged DEVMODE from the last accepted properties dialog, or IntPtr.Zero.
        /// The window owns it: it is freed when replaced in Advanced_Click and when the window
        /// closes.
        /// </summary>
        private IntPtr _devMode;
        /// <summary>
        /// This is the zero-based index of the sheet shown in the preview. Next_Click can push it
        /// past the end, and RefreshPreviewAsync clamps it back into range.
        /// </summary>
        private int _previewSheet;
        /// <summary>
        /// Each refresh cancels this source and installs a new one, so only the newest refresh may
        /// publish its results.
        /// </summary>
        private CancellationTokenSource _previewCts = new();
        private readonly DispatcherTimer _previewDebounce = new();
        private ProgressWindow? _printProgress;

        public CustomPrintWindow(string pdfPath, int currentViewerPage = 1)
        {
            InitializeComponent();
            _pdfPath = pdfPath;
            _currentViewerPage = currentViewerPage;

            // Each keystroke in a text box restarts the timer (see Setting_Changed). A refresh
            // therefore runs only once typing has paused for 350 ms.
            _previewDebounce.Interval = TimeSpan.FromMilliseconds(350);
            _previewDebounce.Tick += (_, _) =>
            {
                // Stopping on the first tick makes the timer fire once per burst of typing instead
                // of repeating.
                _previewDebounce.Stop();
                _ = RefreshPreviewAsync();
            };

            // This runs before Loaded, so any preview refresh it triggers returns early: IsLoaded
            // is false and _pageCount is still 0.
            LoadPrinters();

            // The handlers read _printProgress, which each Print click replaces, so they are
            // attached once here; a later click from this window (after a failed job) reuses them.
            _printService.Progress += (done, total, text) => _printProgress?.SetProgress(done, total, text);
            // Completed is marshalled to the UI thread. It always closes and clears the progress
            // window. A failure with a message is shown to the user; a failure with a null message
            // closes silently; success sets DialogResult to true.
            _printService.Completed += (ok, err) => Dispatcher.Invoke(() =>
            {
                _printProgress?.Close();
                _printProgress = null;
                if (!ok && err != null)
                    MessageBox.Show(this, "Print failed:\n" + err, "Print Error", MessageBoxButton.OK, MessageBoxImage.Error);
                else if (ok)
                    DialogResult = true;
            });

            Loaded += async (_, _) => await InitDocumentAsync();
            // On close, pending preview work and any running job are cancelled, and the DEVMODE
            // buffer owned by this window is freed.
            Closed += (_, _) =>
            {
                _previewDebounce.Stop();
                _previewCts.Cancel();
                _printService.Cancel();
                if (_devMode != IntPtr.Zero) Marshal.FreeHGlobal(_devMode);
            };
        }

        #region Initialization

        /// <summary>
        /// The saved printer name is restored when it is still installed; otherwise the first
        /// printer is used. SelectionChanged is attached only after that initial selection, so
        /// setting it does not re-save the name. With no printers, the method returns before
        /// attaching the handler or loading paper sizes.
        /// </summary>
        private void LoadPrinters()
        {
            PrinterCombo.Items.Clear();
            foreach (var p in PrintService.InstalledPrinters())
                PrinterCombo.Items.Add(p);

            if (PrinterCombo.Items.Count == 0)
            {
                MessageBox.Show("No printers installed on this system.", "Print", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string? saved = SmallJsonFile.ReadString(LastPrinterFile, "printer_name");
            int idx = saved != null ? PrinterCombo.Items.IndexOf(saved) : -1;
            PrinterCombo.SelectedIndex = idx >= 0 ? idx : 0;

            PrinterCombo.SelectionChanged += Printer_SelectionChanged;
            RefreshPaperSizes();
        }

        /// <summary>
        /// PaperSize dimensions are in hundredths of an inch. For example, 827 × 1169 gives 210.06
        /// × 296.93 mm, shown as "(210 × 297 mm)". A saved paper is matched by PaperName; otherwise
        /// the first size is selected. Duplex, copies and DPI hints are then updated for the chosen
        /// printer.
        /// </summary>
        private void RefreshPaperSizes()
        {
            string? printer = SelectedPrinter;
            if (printer == null) return;

            PaperCombo.Items.Clear();
            foreach (PaperSize ps in PrintService.PaperSizesFor(printer))
            {
                double wMm = ps.Width * 25.4 / 100.0;
                double hMm = ps.Height * 25.4 / 100.0;
                PaperCombo.Items.Add(new ComboBoxItem
                {
                    Content = $"{ps.PaperName} ({wMm:F0} × {hMm:F0} mm)",
                    Tag = ps
                });
            }

            if (PaperCombo.Items.Count > 0)
            {
                string? savedPaper = SmallJsonFile.ReadString(LastPaperFile, "paper_size");
                int idx = -1;
                if (savedPaper != null)
                {
                    for (int i = 0; i < PaperCombo.Items.Count; i++)
                    {
                        if (((ComboBoxItem)PaperCombo.Items[i]).Tag is PaperSize ps && ps.PaperName == savedPaper)
                        { idx = i; break; }
                    }
                }
                PaperCombo.SelectedIndex = idx >= 0 ? idx : 0;
            }

            var (duplex, _, copiesMax) = PrintService.CapabilitiesFor(printer);
            DuplexCombo.IsEnabled = duplex;
            // When the printer cannot print duplex, the combo is disabled and reset to its first
            // entry, so a setting from the previous printer does not carry over.
            if (!duplex) DuplexCombo.SelectedIndex = 0;

            // The driver maximum is used only in the tooltip. Print_Click enforces just the lower
            // bound of 1.
            int copiesMaxClamped = Math.Clamp(copiesMax, 1, 999);
            CopiesBox.ToolTip = $"1 – {copiesMaxClamped}";

            int driverDpi = PrintService.MaxPrinterDpi(printer);
            DpiHint.Text = $"(72–2400, capped at printer max {driverDpi})";
        }

        /// <summary>
        /// The loop retries until the page count is read. A wrong password throws the password
        /// exception again, so the user is asked again. Cancelling the prompt or any other error
        /// closes the window. Paper detection runs before the first preview so that preview already
        /// uses the detected paper and orientation.
        /// </summary>
        private async Task InitDocumentAsync()
        {
            while (true)
            {
                try
                {
                    _pageCount = PdfRenderService.GetPageCount(_pdfPath, _password);
                    break;
                }
                catch (PdfRenderService.PdfPasswordException)
                {
                    string? pw = SimpleInputWindow.AskPassword(this, "Password Required", "Enter PDF password:");
                    if (pw == null) { Close(); return; }
                    _password = pw;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Failed to open PDF:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Close(); return;
                }
            }

            await AutoDetectPaperAsync();
            await RefreshPreviewAsync();
        }

        /// <summary>
        /// Sets the paper combo from the first page's size and orientation.
        /// </summary>
        private async Task AutoDetectPaperAsync()
        {
            try
            {
                var size = await Task.Run(() => PdfRenderService.GetPageSizePoints(_pdfPath, 0, _password));
                // PDF sizes are in points (1/72 inch). A 612 × 792 pt page is 215.9 × 279.4 mm.
                double wMm = size.Width * 25.4 / 72.0;
                double hMm = size.Height * 25.4 / 72.0;

                int best = -1;
                double bestDiff = double.MaxValue;
                for (int i = 0; i < PaperCombo.Items.Count; i++)
                {
                    if (((ComboBoxItem)PaperCombo.Items[i]).Tag is not PaperSize ps) continue;
                    double pw = ps.Width * 25.4 / 100.0;
                    double ph = ps.Height * 25.4 / 100.0;
                    // The smaller of the straight and the swapped comparison is kept, so a
                    // landscape page still matches portrait paper. For a 297 × 210 mm page against
                    // 210 × 297 mm paper, the straight sum is 174 and the swapped sum is 0, so the
                    // difference is 0.
                    double diff = Math.Min(Math.Abs(pw - wMm) + Math.Abs(ph - hMm),
                                           Math.Abs(pw - hMm) + Math.Abs(ph - wMm));
                    if (diff < bestDiff) { bestDiff = diff; best = i; }
                }
                // A match is accepted only within 8 mm of total difference. Otherwise the saved or
                // first paper stays selected.
                if (best >= 0 && bestDiff < 8) PaperCombo.SelectedIndex = best;

                // Only wide pages change the orientation. A portrait page leaves the combo as it
                // was.
                if (wMm > hMm) OrientCombo.SelectedIndex = 2; // Landscape
            }
            catch
            {
                // Fall back to defaults.
            }
        }

        #endregion

        #region Settings

        private string? SelectedPrinter => PrinterCombo.SelectedItem as string;

        private PaperSize? SelectedPaper =>
            (PaperCombo.SelectedItem as ComboBoxItem)?.Tag as PaperSize;

        /// <summary>
        /// When nothing is selected or the tag is unknown, the switch falls through to Auto. The
        /// size and subset properties below do the same with Fit and All.
        /// </summary>
        private PageOrientation SelectedOrientation => ((ComboBoxItem)OrientCombo.SelectedItem)?.Tag?.ToString() switch
        {
            "Portrait" => PageOrientation.Portrait,
            "Landscape" => PageOrientation.Landscape,
            _ => PageOrientation.Auto
        };

        private PageSizingMode SelectedSizeMode => ((ComboBoxItem)SizeCombo.SelectedItem)?.Tag?.ToString() switch
        {
            "Actual" => PageSizingMode.Actual,
            "ShrinkOversized" => PageSizingMode.ShrinkOversized,
            "CustomScale" => PageSizingMode.CustomScale,
            _ => PageSizingMode.Fit
        };

        private PageSubset SelectedSubset => ((ComboBoxItem)SubsetCombo.SelectedItem)?.Tag?.ToString() switch
        {
            "Odd" => PageSubset.OddOnly,
            "Even" => PageSubset.EvenOnly,
            _ => PageSubset.All
        };

        /// <summary>
        /// The method returns zero-based page indices. "Current" converts the one-based viewer page
        /// and clamps it: page 5 of a 3-page file becomes index 2. A range that parses to nothing
        /// falls back to all pages. The odd/even filter is applied before the optional reversal.
        /// </summary>
        private List<int> ComputePageList()
        {
            List<int> pages;
            if (RadioAll.IsChecked == true)
            {
                pages = Enumerable.Range(0, _pageCount).ToList();
            }
            else if (RadioCurrent.IsChecked == true)
            {
                int p = Math.Clamp(_currentViewerPage - 1, 0, _pageCount - 1);
                pages = new List<int> { p };
            }
            else
            {
                pages = PdfToolsService.ParsePageRanges(PagesBox.Text ?? "", _pageCount);
                if (pages.Count == 0) pages = Enumerable.Range(0, _pageCount).ToList();
            }

            pages = PrintLayoutEngine.ApplySubset(pages, SelectedSubset);
            if (ReverseCheck.IsChecked == true) pages.Reverse();
            return pages;
        }

        private PrintLayoutSettings BuildLayoutSettings()
        {
            // The pages-per-sheet value is parsed from the N-up item's displayed text; anything
            // that is not a number means 1.
            var layout = new PrintLayoutSettings
            {
                Orientation = SelectedOrientation,
                SizeMode = SelectedSizeMode,
                PagesPerSheet = int.TryParse(((ComboBoxItem)NupCombo.SelectedItem)?.Content?.ToString(), out int n) ? n : 1,
                DrawCellBorder = BorderCheck.IsChecked == true
            };

            // The custom scale is set only in CustomScale mode and only when the text parses.
            // Otherwise PrintLayoutSettings keeps its own value.
            if (layout.SizeMode == PageSizingMode.CustomScale &&
                double.TryParse(ScaleBox.Text, out double pct))
                layout.CustomScalePercent = pct;

            var paper = SelectedPaper;
            if (paper != null)
            {
                // Paper hundredths of an inch become inches, so 827 becomes 8.27.
                layout.PaperWidthIn = paper.Width / 100.0;
                layout.PaperHeightIn = paper.Height / 100.0;
            }

            // Hard (driver) margins in inches.
            if (SelectedPrinter is { } printer && paper != null)
            {
                // These are the printer's unprintable margins for this paper, so the layout keeps
                // content inside the area the driver can print.
                var (l, t, r, b) = PrintService.HardMarginsFor(printer, paper);
                layout.MarginLeftIn = l;
                layout.MarginTopIn = t;
                layout.MarginRightIn = r;
                layout.MarginBottomIn = b;
            }

            return layout;
        }

        #endregion

        #region Preview

        /// <summary>
        /// The printer and paper choices are saved as they change. Text boxes go through the
        /// debounce timer, while other controls refresh at once.
        /// </summary>
        private async void Setting_Changed(object sender, RoutedEventArgs e)
        {
            if (sender == PrinterCombo && SelectedPrinter is { } printer)
                SmallJsonFile.WriteString(LastPrinterFile, "printer_name", printer);
            if (sender == PaperCombo && SelectedPaper is { } paper)
                SmallJsonFile.WriteString(LastPaperFile, "paper_size", paper.PaperName);

            if (sender is TextBox)
            {
                _previewDebounce.Stop();
                _previewDebounce.Start();
            }
            else
            {
                await RefreshPreviewAsync();
            }
        }

        /// <summary>
        /// The paper list depends on the printer, so it is rebuilt before the preview is refreshed.
        /// </summary>
        private void Printer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SelectedPrinter is { } printer)
                SmallJsonFile.WriteString(LastPrinterFile, "printer_name", printer);
            RefreshPaperSizes();
            _ = RefreshPreviewAsync();
        }

        /// <summary>
        /// The sheet count is ceil(pages / perSheet), with a minimum of 1. For example, 7 pages at
        /// 4-up give 2 sheets, and sheet index 1 shows list entries 4 to 6. The clamp keeps the
        /// index valid after a setting change shrinks the list.
        /// </summary>
        private async Task RefreshPreviewAsync()
        {
            if (!IsLoaded || _pageCount <= 0) return;

            _previewCts.Cancel();
            _previewCts = new CancellationTokenSource();
            var ct = _previewCts.Token;

            PreviewStatus.Text = "Rendering preview...";
            PreviewStatus.Visibility = Visibility.Visible;

            try
            {
                var layout = BuildLayoutSettings();
                List<int> pages = ComputePageList();
                int perSheet = layout.PagesPerSheet;
                int sheets = Math.Max(1, (int)Math.Ceiling(pages.Count / (double)perSheet));
                _previewSheet = Math.Clamp(_previewSheet, 0, sheets - 1);

                var sheetPages = pages.Skip(_previewSheet * perSheet).Take(perSheet).ToList();
                // Page sizes are read off the UI thread. The token only stops the task from
                // starting; work already running is not interrupted.
                var pageSizes = await Task.Run(() =>
                    sheetPages.Select(p => PdfRenderService.GetPageSizePoints(_pdfPath, p, _password)).ToList(), ct);

                var sheetLayout = PrintLayoutEngine.ComputeSheet(layout, pageSizes);
                bool gray = GrayscaleCheck.IsChecked == true;

                var images = await Task.Run(() =>
                {
                    var list = new List<ImageSource>();
                    foreach (var item in sheetLayout.Items)
                    {
                        // item.PageIndex indexes sheetPages, not the document, so it is mapped to
                        // a document page here. The preview is rendered at 96 DPI.
                        BitmapSource img = PdfRenderService.RenderPageImage(_pdfPath, sheetPages[item.PageIndex], 96, _password, gray);
                        if (item.Rotated)
                            img = new TransformedBitmap(img, new RotateTransform(90));
                        // The turned copy is made on this worker thread too, so it is frozen
                        // before the UI thread draws it.
                        img.Freeze();
                        list.Add(img);
                    }
                    return list;
                }, ct);

                // A newer refresh may have started during the awaits. In that case these results
                // are dropped so they cannot overwrite the newer preview.
                if (ct.IsCancellationRequested) return;

                PreviewCanvas.Sheet = sheetLayout;
                PreviewCanvas.PageImages = images;
                PreviewStatus.Visibility = Visibility.Collapsed;
                // For N-up, the label shows one-based document page numbers from the lowest to the
                // highest on the sheet. With one page per sheet, _previewSheet is also the
                // position in the page list.
                PageLabel.Text = perSheet > 1
                    ? $"Sheet {_previewSheet + 1} of {sheets} (pages {sheetPages.Min() + 1}–{sheetPages.Max() + 1})"
                    : $"Page {(_previewSheet < pages.Count ? pages[_previewSheet] + 1 : 1)} of {_pageCount}";
                PrevBtn.IsEnabled = _previewSheet > 0;
                NextBtn.IsEnabled = _previewSheet < sheets - 1;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // The status line stays visible and shows the error in place of the preview.
                PreviewStatus.Text = "Preview error: " + ex.Message;
            }
        }

        private void Prev_Click(object sender, RoutedEventArgs e) { _previewSheet = Math.Max(0, _previewSheet - 1); _ = RefreshPreviewAsync(); }
        /// <summary>
        /// The index is not bounded here; RefreshPreviewAsync clamps it to the last sheet.
        /// </summary>
        private void Next_Click(object sender, RoutedEventArgs e) { _previewSheet++; _ = RefreshPreviewAsync(); }

        #endregion

        #region Advanced & Printing

        /// <summary>
        /// When an earlier DEVMODE exists, it seeds the properties dialog. On OK, the new buffer
        /// becomes _devMode and buf is set to zero so the finally block does not free it; on
        /// cancel, the new buffer is freed and the earlier one is kept. The printer handle is
        /// closed on every path after a successful open.
        /// </summary>
        private void Advanced_Click(object sender, RoutedEventArgs e)
        {
            string? printer = SelectedPrinter;
            if (printer == null) return;

            try
            {
                if (!OpenPrinter(printer, out IntPtr hPrinter, IntPtr.Zero))
                {
                    MessageBox.Show(this, $"Cannot open printer \"{printer}\".", "Printer Properties", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                try
                {
                    int size = DocumentProperties(IntPtr.Zero, hPrinter, printer, IntPtr.Zero, IntPtr.Zero, 0);
                    if (size <= 0)
                    {
                        MessageBox.Show(this, "This printer does not support a properties dialog.", "Printer Properties", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    IntPtr buf = Marshal.AllocHGlobal(size);
                    try
                    {
                        IntPtr hwnd = new WindowInteropHelper(this).Handle;
                        int mode = DM_OUT_BUFFER | DM_IN_PROMPT;
                        IntPtr input = _devMode;
                        if (input != IntPtr.Zero) mode |= DM_IN_BUFFER;

                        int result = DocumentProperties(hwnd, hPrinter, printer, buf, input, mode);
                        if (result == IDOK)
                        {
                            if (_devMode != IntPtr.Zero) Marshal.FreeHGlobal(_devMode);
                            _devMode = buf;
                            buf = IntPtr.Zero;
                        }
                    }
                    finally
                    {
                        if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
                    }
                }
                finally
                {
                    ClosePrinter(hPrinter);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Failed to open printer properties:\n" + ex.Message, "Printer Properties", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Checks run in order: printer, page list, copies (an invalid value or one below 1 becomes
        /// 1), then DPI. The DPI defaults to 300 when unparsable and is clamped to 72–2400, so
        /// "5000" becomes 2400 and triggers the confirmation above 600.
        /// </summary>
        private async void Print_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string? printer = SelectedPrinter;
                if (printer == null)
                {
                    MessageBox.Show(this, "No printer selected.", "Print", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var pages = ComputePageList();
                if (pages.Count == 0)
                {
                    MessageBox.Show(this, "No pages to print.", "Print", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (!int.TryParse(CopiesBox.Text, out int copies) || copies < 1) copies = 1;

                if (!int.TryParse(DpiBox.Text, out int dpi)) dpi = 300;
                dpi = Math.Clamp(dpi, 72, 2400);
                if (dpi > 600 && MessageBox.Show(this, $"{dpi} DPI generates very large images and may be slow. Continue?", "High DPI", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;

                // DevMode is passed as the window's pointer, and the window still frees it when it
                // closes.
                var opts = new PrintJobOptions
                {
                    PdfPath = _pdfPath,
                    Password = _password,
                    PrinterName = printer,
                    Pages = pages,
                    Copies = copies,
                    Collate = CollateCheck.IsChecked == true,
                    Duplex = (DuplexCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() switch
                    {
                        "Vertical" => Duplex.Vertical,
                        "Horizontal" => Duplex.Horizontal,
                        _ => Duplex.Simplex
                    },
                    PaperSize = SelectedPaper,
                    Dpi = dpi,
                    Grayscale = GrayscaleCheck.IsChecked == true,
                    DevMode = _devMode,
                    Layout = BuildLayoutSettings()
                };

                // The progress window must exist before the job starts, because the Progress and
                // Completed handlers set up in the constructor report through _printProgress.
                _printProgress = new ProgressWindow("Printing")
                {
                    Owner = this
                };
                _printProgress.Show();

                // PrintAsync is not awaited. The job's end is handled by the Completed handler,
                // which closes the progress window and sets the result.
                _printService.PrintAsync(opts);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Failed to start printing:\n" + ex.Message, "Print Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The running job, if any, is cancelled, and the dialog closes with a false result.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            _printService.Cancel();
            DialogResult = false;
        }

        #endregion
    }
}
