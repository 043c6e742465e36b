/*
 * Lays out PDF pages onto printed sheets and prints them through System.Drawing printing.
 * PrintLayoutEngine turns paper, margins and page sizes into a SheetLayout: it orients the paper,
 * clamps margins, picks the grid that gives each page the largest scale, then places, rotates and
 * scales each page in its cell. PrintService queries installed printers, and PrintAsync runs Run
 * on a background task, which chunks the requested pages into sheets and configures a
 * PrintDocument. Print() then raises PrintPage once per sheet, and OnPrintPage advances the shared
 * _sheets/_sheetIndex state, recomputes the layout from the real page bounds and draws rendered
 * page bitmaps clipped to their cells.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Linq;

namespace GreenPDF.Services
{
    /// <summary>
    /// Inputs to ComputeSheet, all lengths in inches; OnPrintPage overwrites the paper size and
    /// margins with the printer's actual bounds for every sheet.
    /// </summary>
    public sealed class PrintLayoutSettings
    {
        /// <summary>
        /// Given as width and height; ComputeSheet swaps them when Orientation asks for the other
        /// shape.
        /// </summary>
        public double PaperWidthIn = 8.27, PaperHeightIn = 11.69;
        public double MarginLeftIn, MarginTopIn, MarginRightIn, MarginBottomIn;
        public PageOrientation Orientation = PageOrientation.Auto;
        public PageSizingMode SizeMode = PageSizingMode.Fit;
        /// <summary>
        /// Read only in CustomScale mode, where 100 means a scale of 1.0.
        /// </summary>
        public double CustomScalePercent = 100;
        /// <summary>
        /// Values below 1 are treated as 1 by both ComputeSheet and Run.
        /// </summary>
        public int PagesPerSheet = 1;
        public bool DrawCellBorder;
    }

    /// <summary>
    /// One page placed on a sheet, in inches from the paper edge; PageIndex is the slot within the
    /// sheet, which OnPrintPage maps back to a document page through its chunk.
    /// </summary>
    public sealed class PageLayoutItem
    {
        public int PageIndex;
        /// <summary>
        /// Scaled draw rectangle centred in the cell; with Actual or CustomScale it can be larger
        /// than the cell and is then clipped.
        /// </summary>
        public double X, Y, Width, Height;
        /// <summary>
        /// True when the page is turned 90 degrees; Width and Height already describe the turned
        /// page.
        /// </summary>
        public bool Rotated;
        public double Scale = 1;
        /// <summary>
        /// Whole cell rectangle, used as the clip region and for the optional border.
        /// </summary>
        public double CellX, CellY, CellW, CellH;
    }

    public sealed class SheetLayout
    {
        public double SheetWidthIn, SheetHeightIn;
        public double PrintableX, PrintableY, PrintableW, PrintableH;
        /// <summary>
        /// Grid chosen by ChooseGrid; Cols * Rows can exceed the number of pages, leaving empty
        /// cells.
        /// </summary>
        public int Cols, Rows;
        public List<PageLayoutItem> Items = new();
    }

    public static class PrintLayoutEngine
    {
        /// <summary>
        /// Page sizes arrive in points (1/72 inch), so a 612 x 792 pt page becomes 8.5 x 11 in.
        /// </summary>
        public static SheetLayout ComputeSheet(PrintLayoutSettings s, IReadOnlyList<SizeF> pageSizesPt)
        {
            double paperW = s.PaperWidthIn;
            double paperH = s.PaperHeightIn;
            // Auto keeps the paper exactly as given.
            if (s.Orientation == PageOrientation.Landscape && paperH > paperW) (paperW, paperH) = (paperH, paperW);
            else if (s.Orientation == PageOrientation.Portrait && paperW > paperH) (paperW, paperH) = (paperH, paperW);

            // Left and top margins never exceed the paper, and right and bottom never exceed what
            // remains, so the printable area cannot go negative.
            double marginL = Math.Min(s.MarginLeftIn, paperW);
            double marginT = Math.Min(s.MarginTopIn, paperH);
            double marginR = Math.Min(s.MarginRightIn, paperW - marginL);
            double marginB = Math.Min(s.MarginBottomIn, paperH - marginT);
            // A floor of 0.1 in keeps the later divisions by printable size and cell size away
            // from zero.
            double printableW = Math.Max(0.1, paperW - marginL - marginR);
            double printableH = Math.Max(0.1, paperH - marginT - marginB);

            int perSheet = Math.Max(1, s.PagesPerSheet);
            // The grid is sized from the first page only; a missing or non-positive size falls
            // back to 8.5 x 11 in.
            double pageWIn = pageSizesPt.Count > 0 ? pageSizesPt[0].Width / 72.0 : 8.5;
            double pageHIn = pageSizesPt.Count > 0 ? pageSizesPt[0].Height / 72.0 : 11.0;
            if (pageWIn <= 0 || pageHIn <= 0) { pageWIn = 8.5; pageHIn = 11; }

            // Rotation is considered when choosing the grid only in Auto orientation.
            var (cols, rows) = ChooseGrid(perSheet, printableW, printableH, pageWIn, pageHIn, s.Orientation == PageOrientation.Auto);

            var layout = new SheetLayout
            {
                SheetWidthIn = paperW, SheetHeightIn = paperH,
                PrintableX = marginL, PrintableY = marginT, PrintableW = printableW, PrintableH = printableH,
                Cols = cols, Rows = rows
            };

            double cellW = printableW / cols;
            double cellH = printableH / rows;

            // Slots stop at PagesPerSheet or at the number of sizes, whichever comes first.
            for (int slot = 0; slot < pageSizesPt.Count && slot < perSheet; slot++)
            {
                double pw = pageSizesPt[slot].Width / 72.0, ph = pageSizesPt[slot].Height / 72.0;
                if (pw <= 0 || ph <= 0) { pw = 8.5; ph = 11; }
                // Cells fill row by row; with 2 columns, slot 3 lands at column 1, row 1.
                int col = slot % cols, row = slot / cols;
                double cellX = marginL + col * cellW;
                double cellY = marginT + row * cellH;
                // Padding on each side is 1.5% of the cell's smaller side.
                double cellPad = Math.Min(cellW, cellH) * 0.015;
                double availW = cellW - 2 * cellPad;
                double availH = cellH - 2 * cellPad;

                bool rotate = false;
                // Example: an 11 x 8.5 in page in an 8 x 10 in area fits at 0.727 upright but
                // 0.909 turned, so it is rotated.
                if (s.Orientation == PageOrientation.Auto)
                {
                    double fitNormal = Math.Min(availW / pw, availH / ph);
                    double fitRotated = Math.Min(availW / ph, availH / pw);
                    rotate = fitRotated > fitNormal;
                }
                double reportedW = rotate ? ph : pw;
                double reportedH = rotate ? pw : ph;
                double fit = Math.Min(availW / reportedW, availH / reportedH);
                // Fit, the default, fills the padded area; ShrinkOversized only ever reduces;
                // Actual and CustomScale ignore the cell size.
                double scale = s.SizeMode switch
                {
                    PageSizingMode.Actual => 1.0,
                    PageSizingMode.ShrinkOversized => Math.Min(1.0, fit),
                    PageSizingMode.CustomScale => s.CustomScalePercent / 100.0,
                    _ => fit
                };
                double drawW = reportedW * scale;
                double drawH = reportedH * scale;
                // Centred in the full cell, not the padded area; the offset goes negative when the
                // page is wider than the cell.
                double drawX = cellX + (cellW - drawW) / 2;
                double drawY = cellY + (cellH - drawH) / 2;

                layout.Items.Add(new PageLayoutItem
                {
                    PageIndex = slot,
                    X = drawX, Y = drawY, Width = drawW, Height = drawH,
                    Scale = scale, Rotated = rotate,
                    CellX = cellX, CellY = cellY, CellW = cellW, CellH = cellH
                });
            }
            return layout;
        }

        /// <summary>
        /// Tries each column count from 1 to n with just enough rows, skipping grids that leave
        /// more than one empty cell, and keeps the grid with the largest page scale. For n = 4 the
        /// 3 x 2 grid is skipped; ties keep the fewer-column grid because of the strict comparison.
        /// </summary>
        private static (int cols, int rows) ChooseGrid(int n, double printableW, double printableH, double pageW, double pageH, bool canRotate)
        {
            int bestCols = 1, bestRows = n;
            double bestFit = -1;
            for (int cols = 1; cols <= n; cols++)
            {
                int rows = (int)Math.Ceiling(n / (double)cols);
                if (cols * rows > n + 1 && rows > 1) continue;
                double cellW = printableW / cols, cellH = printableH / rows;
                double pad = Math.Min(cellW, cellH) * 0.015;
                double availW = cellW - 2 * pad, availH = cellH - 2 * pad;
                double fit = Math.Min(availW / pageW, availH / pageH);
                // When rotation is allowed, a grid is scored by the better of the page's two
                // orientations.
                if (canRotate) fit = Math.Max(fit, Math.Min(availW / pageH, availH / pageW));
                if (fit > bestFit + 1e-9)
                {
                    bestFit = fit; bestCols = cols; bestRows = rows;
                }
            }
            return (bestCols, bestRows);
        }

        /// <summary>
        /// Indices are zero-based, so OddOnly keeps 0, 2, 4 (printed pages 1, 3, 5); any other
        /// subset returns every page.
        /// </summary>
        public static List<int> ApplySubset(IEnumerable<int> pages, PageSubset subset)
            => subset switch
            {
                PageSubset.OddOnly => pages.Where(p => (p + 1) % 2 == 1).ToList(),
                PageSubset.EvenOnly => pages.Where(p => (p + 1) % 2 == 0).ToList(),
                _ => pages.ToList()
            };

        /// <summary>
        /// Splits the pages into consecutive groups of n, the last possibly shorter: 7 pages with n
        /// = 3 give [0,1,2], [3,4,5], [6]. n must be at least 1 for the loop to advance.
        /// </summary>
        public static IEnumerable<List<int>> Chunk(IReadOnlyList<int> pages, int n)
        {
            for (int i = 0; i < pages.Count; i += n)
                yield return pages.Skip(i).Take(n).ToList();
        }
    }

    public sealed class PrintJobOptions
    {
        public required string PdfPath;
        public string? Password;
        public required string PrinterName;
        /// <summary>
        /// Zero-based document page indices in print order; Run groups them into sheets of
        /// PagesPerSheet.
        /// </summary>
        public required List<int> Pages;
        public int Copies = 1;
        public bool Collate = true;
        public Duplex Duplex = Duplex.Simplex;
        public PaperSize? PaperSize;
        /// <summary>
        /// Requested render resolution; Run lowers it to what the printer reports.
        /// </summary>
        public int Dpi = 300;
        public bool Grayscale;
        /// <summary>
        /// When non-zero, applied before the explicit options, so copies, collation, duplex, paper,
        /// orientation and margins set afterwards override it.
        /// </summary>
        public IntPtr DevMode;
        /// <summary>
        /// This object is modified while printing, since OnPrintPage writes the real paper and
        /// margin values into it.
        /// </summary>
        public required PrintLayoutSettings Layout;
    }

    public sealed class PrintService
    {
        /// <summary>
        /// Arguments are sheets done, total sheets and a status message.
        /// </summary>
        public event Action<int, int, string>? Progress;
        /// <summary>
        /// (true, null) on success, (false, null) when cancelled, (false, message) when an
        /// exception ends the job.
        /// </summary>
        public event Action<bool, string?>? Completed;

        public static List<string> InstalledPrinters()
        {
            var printers = new List<string>();
            foreach (string p in PrinterSettings.InstalledPrinters) printers.Add(p);
            return printers;
        }

        public static List<PaperSize> PaperSizesFor(string printerName)
        {
            var result = new List<PaperSize>();
            try
            {
                var settings = new PrinterSettings { PrinterName = printerName };
                // Any failure leaves the list empty rather than throwing.
                foreach (PaperSize p in settings.PaperSizes) result.Add(p);
            }
            catch { }
            return result;
        }

        public static (bool canDuplex, bool canColor, int maxCopies) CapabilitiesFor(string printerName)
        {
            try
            {
                var settings = new PrinterSettings { PrinterName = printerName };
                return (settings.CanDuplex, settings.SupportsColor, settings.MaximumCopies);
            }
            catch { return (false, true, 99); }
        }

        /// <summary>
        /// Best-effort hard-margin (unprintable area) query from the printer's own driver.
        /// Falls back to a conservative 0.25" if the printer doesn't report it.
        /// </summary>
        public static (double leftIn, double topIn, double rightIn, double bottomIn) HardMarginsFor(string printerName, PaperSize paper)
        {
            try
            {
                var settings = new PrinterSettings { PrinterName = printerName };
                // The printer's own paper entry with the same name is preferred so its printable
                // area applies; otherwise the given size is used.
                var match = settings.PaperSizes.Cast<PaperSize>().FirstOrDefault(p => p.PaperName == paper.PaperName) ?? paper;
                var doc = new PrintDocument { PrinterSettings = settings, DefaultPageSettings = { PaperSize = match } };
                var area = doc.DefaultPageSettings.PrintableArea; // 1/100 inch from print document; adjust below
                double left = area.X / 100.0, top = area.Y / 100.0;
                // Right and bottom are what the paper leaves after the left offset and printable
                // extent: 850 wide, area at 25 and 800 wide gives 0.25 in; negatives clamp to 0.
                double right = (match.Width / 100.0) - (area.Width / 100.0) - left;
                double bottom = (match.Height / 100.0) - (area.Height / 100.0) - top;
                return (Math.Max(0, left), Math.Max(0, top), Math.Max(0, right), Math.Max(0, bottom));
            }
            catch
            {
                return (0.25, 0.25, 0.25, 0.25);
            }
        }

        /// <summary>Highest resolution (DPI, the smaller of X and Y) the given printer reports, at least 300 and capped at 2400; 1200 if the printer can't be queried.</summary>
        public static int MaxPrinterDpi(string printerName)
        {
            try
            {
                var settings = new PrinterSettings { PrinterName = printerName };
                // Starts at 300 and counts each resolution by its smaller axis, so 1200 x 600
                // counts as 600; non-positive entries are skipped.
                int max = 300;
                foreach (PrinterResolution r in settings.PrinterResolutions)
                    if (r.X > 0 && r.Y > 0) max = Math.Max(max, Math.Min(r.X, r.Y));
                return Math.Min(max, 2400);
            }
            catch { return 1200; }
        }

        /// <summary>
        /// Cancels any running job, starts a new one and returns at once; results arrive through
        /// Progress and Completed.
        /// </summary>
        public void PrintAsync(PrintJobOptions o)
        {
            Cancel();
            _cts = new CancellationTokenSource();
            // The token is read here, so a job that hasn't started yet keeps its own token and
            // doesn't start at all once cancelled.
            var token = _cts.Token;
            Task.Run(() => Run(o, token), token);
        }

        public void Cancel() => _cts?.Cancel();
        private CancellationTokenSource? _cts;

        private void Run(PrintJobOptions o, CancellationToken ct)
        {
            try
            {
                // _sheets and _sheetIndex are shared with OnPrintPage, which prints
                // _sheets[_sheetIndex] and advances the index once per sheet.
                _sheets = PrintLayoutEngine.Chunk(o.Pages, Math.Max(1, o.Layout.PagesPerSheet)).ToList();
                _sheetIndex = 0;

                _doc = new PrintDocument();
                _doc.PrinterSettings.PrinterName = o.PrinterName;
                if (o.DevMode != IntPtr.Zero)
                {
                    try
                    {
                        _doc.PrinterSettings.SetHdevmode(o.DevMode);
                        _doc.DefaultPageSettings.SetHdevmode(o.DevMode);
                    }
                    catch { }
                }
                // At least one copy is always requested.
                _doc.PrinterSettings.Copies = (short)Math.Max(1, o.Copies);
                _doc.PrinterSettings.Collate = o.Collate;
                _doc.PrinterSettings.Duplex = o.Duplex;
                if (o.PaperSize != null) _doc.DefaultPageSettings.PaperSize = o.PaperSize;
                // Only an explicit Landscape turns the paper; Auto prints portrait and leaves
                // turning to the per-page layout.
                _doc.DefaultPageSettings.Landscape = o.Layout.Orientation == PageOrientation.Landscape;
                // The layout's margins (in inches) become the page margins, so OnPrintPage reads
                // them back from MarginBounds instead of zero.
                var l = o.Layout;
                // Margins takes left, right, top, bottom in hundredths of an inch.
                _doc.DefaultPageSettings.Margins = new Margins((int)Math.Round(l.MarginLeftIn * 100), (int)Math.Round(l.MarginRightIn * 100),
                    (int)Math.Round(l.MarginTopIn * 100), (int)Math.Round(l.MarginBottomIn * 100));

                // Among resolutions at least 90% of the DPI, the closest wins; for 600 with 1200
                // and 600 on offer, 600 is used, and with only 300 the last listed one is used.
                int dpi = Math.Min(o.Dpi, MaxPrinterDpi(o.PrinterName));
                var res = _doc.PrinterSettings.PrinterResolutions.Cast<PrinterResolution>()
                    .Where(r => r.X >= dpi * 0.9)
                    .OrderBy(r => Math.Abs(r.X - dpi))
                    .FirstOrDefault()
                          ?? _doc.PrinterSettings.PrinterResolutions.Cast<PrinterResolution>().LastOrDefault();
                if (res != null) _doc.DefaultPageSettings.PrinterResolution = res;

                _doc.DocumentName = Path.GetFileName(o.PdfPath);

                _doc.PrintPage += (s, e) => OnPrintPage(e, o, dpi, ct);
                // Reapplies the chosen paper and orientation before each page so per-page settings
                // match the defaults.
                _doc.QueryPageSettings += (s, e) =>
                {
                    if (o.PaperSize != null) e.PageSettings.PaperSize = o.PaperSize;
                    e.PageSettings.Landscape = o.Layout.Orientation == PageOrientation.Landscape;
                };

                int total = _sheets.Count;
                Progress?.Invoke(0, total, "Spooling print job...");
                // Blocks while PrintPage runs for each sheet, so the outcome below is known once
                // it returns.
                _doc.Print();

                // A cancellation set during printing is reported as a failed completion without a
                // message.
                if (ct.IsCancellationRequested) { Progress?.Invoke(total, total, "Cancelled."); Completed?.Invoke(false, null); }
                else { Progress?.Invoke(total, total, "Print finished."); Completed?.Invoke(true, null); }
            }
            catch (Exception ex) { Completed?.Invoke(false, ex.Message); }
        }

        private void OnPrintPage(PrintPageEventArgs e, PrintJobOptions o, int dpi, CancellationToken ct)
        {
            var sheets = _sheets;
            // Setting e.Cancel stops the job, both on cancellation and if no sheet is left.
            if (ct.IsCancellationRequested || _sheetIndex >= sheets.Count) { e.Cancel = true; return; }
            var pageIndexes = sheets[_sheetIndex];

            var layoutSettings = o.Layout;
            var pb = e.PageBounds;       // 100ths of an inch
            var mb = e.MarginBounds;
            // These writes change the caller's Layout object, replacing its paper and margins with
            // the current page's bounds and margin bounds.
            layoutSettings.PaperWidthIn = pb.Width / 100.0;
            layoutSettings.PaperHeightIn = pb.Height / 100.0;
            layoutSettings.MarginLeftIn = (mb.Left / 100.0) - (e.PageBounds.X / 100.0);
            layoutSettings.MarginTopIn = (mb.Top / 100.0) - (e.PageBounds.Y / 100.0);
            // Right and bottom margins are the gaps between the page edge and the margin bounds.
            layoutSettings.MarginRightIn = (pb.Right - mb.Right) / 100.0;
            layoutSettings.MarginBottomIn = (pb.Bottom - mb.Bottom) / 100.0;

            var g = e.Graphics;
            // For a printer, Display units are hundredths of an inch, matching the layout inches
            // multiplied by 100 below.
            g.PageUnit = GraphicsUnit.Display;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            // Our layout is bounds-relative (paper-edge = 0), so shift by the page-bounds offset first.
            g.TranslateTransform(-e.PageBounds.X, -e.PageBounds.Y);

            // sizes[k] belongs to pageIndexes[k], so each item's slot maps straight back to its
            // document page.
            var sizes = new List<SizeF>();
            foreach (int pi in pageIndexes)
                sizes.Add(PdfRenderService.GetPageSizePoints(o.PdfPath, pi, o.Password));

            var sheet = PrintLayoutEngine.ComputeSheet(layoutSettings, sizes);
            Progress?.Invoke(_sheetIndex, sheets.Count, $"Printing sheet {_sheetIndex + 1} of {sheets.Count}...");

            foreach (var item in sheet.Items)
            {
                if (ct.IsCancellationRequested) { e.Cancel = true; return; }
                int realPageIndex = pageIndexes[item.PageIndex];
                using var bmp = PdfRenderService.RenderPageBitmap(o.PdfPath, realPageIndex, dpi, o.Password, o.Grayscale);
                // The bitmap is turned clockwise to match the swapped width and height in the
                // layout.
                if (item.Rotated) bmp.RotateFlip(RotateFlipType.Rotate90FlipNone);

                var drawRect = new RectangleF(
                    (float)(item.X * 100.0), (float)(item.Y * 100.0),
                    (float)(item.Width * 100.0), (float)(item.Height * 100.0));

                var clipRect = new RectangleF(
                    (float)(item.CellX * 100.0), (float)(item.CellY * 100.0),
                    (float)(item.CellW * 100.0), (float)(item.CellH * 100.0));
                // Saving and restoring the graphics state keeps each cell's clip from affecting
                // the next cell and the border.
                var prev = g.Save();
                g.SetClip(clipRect);
                g.DrawImage(bmp, drawRect);
                g.Restore(prev);

                // Drawn after the restore, so the border is not clipped.
                if (layoutSettings.DrawCellBorder)
                    g.DrawRectangle(Pens.LightGray, clipRect.X, clipRect.Y, clipRect.Width, clipRect.Height);
            }

            _sheetIndex++;
            // Another PrintPage event follows only while sheets remain.
            e.HasMorePages = _sheetIndex < sheets.Count;
            Progress?.Invoke(_sheetIndex, sheets.Count, _sheetIndex < sheets.Count ? $"Printed {_sheetIndex}/{sheets.Count} sheets" : "Finishing...");
        }

        private PrintDocument? _doc;
        private List<List<int>> _sheets;
        private int _sheetIndex;
    }
}
