/*
 * Turns a PDF into OCR output. Each page is rendered to a PNG at 300 dpi in a new temporary
 * folder, and the Tesseract executable reads it, writing either a one-page PDF or a text file. At
 * the end the page PDFs are merged, or the text lines become a Word document or an Excel workbook.
 * Progress is reported after each page. Cancellation is checked before each page, while Tesseract
 * runs and before the final write. The temporary folder is removed in a finally block whether the
 * conversion succeeds, fails or is cancelled.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using PDFtoImage;
using W = DocumentFormat.OpenXml.Wordprocessing;
using X = DocumentFormat.OpenXml.Spreadsheet;

namespace GreenPDF.Services;

/// <summary>
/// The OCR menu: renders every page, reads it with Tesseract and writes a searchable PDF, a Word
/// document or an Excel workbook.
/// </summary>
public static class ConvertService
{
    /// <summary>
    /// Kind decides both the output format Tesseract is asked for and which writer runs at the end;
    /// any value other than PdfOcr or Docx goes to the Excel branch.
    /// </summary>
    public enum Kind { PdfOcr, Docx, Excel }

    /// <summary>
    /// The same value sets the render resolution and is passed to Tesseract as --dpi, so Tesseract
    /// reads the image at the scale it was rendered at.
    /// </summary>
    private const int OcrDpi = 300;

    public static async Task ConvertAsync(Kind kind, string pdfPath, string outputPath, string tesseractExe,
                                          Action<int, int>? progress, CancellationToken token, string? password = null)
    {
        // A new GUID-named folder per call keeps the page1.png, page2.txt and similar names of two
        // conversions running at once from colliding.
        string work = Path.Combine(Path.GetTempPath(), "GreenPDF-ocr-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            // The page count is read before any page is rendered, so a missing or wrong password
            // throws PdfPasswordException before Tesseract is started.
            int total = PdfRenderService.GetPageCount(pdfPath, password);
            // Tesseract adds the extension of the output it writes: .pdf or .txt.
            string format = kind == Kind.PdfOcr ? "pdf" : "txt";
            var pageFiles = new List<string>();
            for (int i = 0; i < total; i++)
            {
                token.ThrowIfCancellationRequested();
                // A per-iteration copy for the lambda below; files use one-based names, so index 0
                // becomes page1.png and page1.txt.
                int page = i;
                string image = Path.Combine(work, $"page{page + 1}.png");
                // The token only stops Task.Run from starting the render; a render already under
                // way runs to its end.
                await Task.Run(() => File.WriteAllBytes(image,
                    PdfRenderService.RenderPagePng(pdfPath, page, new RenderOptions(Dpi: OcrDpi), password)), token);

                string outBase = Path.Combine(work, $"page{page + 1}");
                // The arguments are the image, the output base, the options, and last the format
                // word that picks Tesseract's output.
                await RunTesseractAsync(tesseractExe, token, image, outBase, "--dpi", OcrDpi.ToString(),
                                        "-c", "preserve_interword_spaces=1", format);
                // pageFiles stays in page order, which is the order of the merged PDF, of the Word
                // paragraphs and of the sheets.
                pageFiles.Add(outBase + "." + format);
                // Counts are one-based, so a two-page file reports (1, 2) and then (2, 2).
                progress?.Invoke(page + 1, total);
            }

            // A token cancelled after the last page stops Task.Run before any output is written.
            await Task.Run(() =>
            {
                switch (kind)
                {
                    case Kind.PdfOcr:
                        // No passwords are given, so Merge opens each page PDF without one.
                        PdfToolsService.Merge(pageFiles, new Dictionary<string, string>(), outputPath);
                        break;
                    case Kind.Docx:
                        WriteDocx(outputPath, pageFiles.Select(ReadLines).ToList());
                        break;
                    default:
                        WriteXlsx(outputPath, pageFiles.Select(ReadLines).ToList());
                        break;
                }
            }, token);
        }
        finally
        {
            // Errors while deleting are swallowed so they cannot replace the conversion's own
            // exception or result.
            try { Directory.Delete(work, true); } catch { }
        }
    }

    /// <summary>
    /// Runs Tesseract directly, without a shell or window. Each argument goes through ArgumentList
    /// on its own, so paths with spaces reach it unchanged.
    /// </summary>
    private static async Task RunTesseractAsync(string exe, CancellationToken token, params string[] args)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (string a in args) psi.ArgumentList.Add(a);

        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Tesseract could not be started.");
        // Both pipes are read from the start, so a full output buffer cannot stall Tesseract while
        // the code waits for it to exit.
        Task<string> stdout = process.StandardOutput.ReadToEndAsync();
        Task<string> stderr = process.StandardError.ReadToEndAsync();
        try { await process.WaitForExitAsync(token); }
        catch (OperationCanceledException)
        {
            // A cancelled page stops Tesseract too, so it writes nothing into the folder being
            // deleted.
            try { process.Kill(true); } catch { }
            // Rethrowing lets cancellation reach the caller after Tesseract has been killed.
            throw;
        }
        await stdout;
        string error = await stderr;
        // A non-zero exit becomes an exception that carries Tesseract's trimmed standard error, or
        // "no details" when that is blank.
        if (process.ExitCode != 0)
            throw new InvalidOperationException(
                $"Tesseract failed (exit code {process.ExitCode}):\n{(string.IsNullOrWhiteSpace(error) ? "no details" : error.Trim())}");
    }

    /// <summary>The recognised lines of one page, blank lines left out.</summary>
    private static List<string> ReadLines(string textFile)
        => File.ReadAllLines(textFile).Select(l => l.TrimEnd()).Where(l => l.Trim().Length > 0).ToList();

    /// <summary>
    /// Writes one paragraph per recognised line and puts a page-break paragraph before each page
    /// except the first, so pages [A, B] and [C] give A, B, break, C.
    /// </summary>
    private static void WriteDocx(string outputPath, List<List<string>> pages)
    {
        using var doc = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document);
        var body = new W.Body();
        for (int p = 0; p < pages.Count; p++)
        {
            if (p > 0) body.Append(new W.Paragraph(new W.Run(new W.Break { Type = W.BreakValues.Page })));
            foreach (string line in pages[p])
                body.Append(new W.Paragraph(new W.Run(new W.Text(line) { Space = SpaceProcessingModeValues.Preserve })));
        }
        // Disposing the document at the end of the method saves the package to outputPath.
        doc.AddMainDocumentPart().Document = new W.Document(body);
    }

    /// <summary>
    /// Writes one worksheet per page, named "Page 1", "Page 2" and so on, with one row per line.
    /// </summary>
    private static void WriteXlsx(string outputPath, List<List<string>> pages)
    {
        using var doc = SpreadsheetDocument.Create(outputPath, SpreadsheetDocumentType.Workbook);
        var workbook = doc.AddWorkbookPart();
        var sheets = new X.Sheets();
        for (int p = 0; p < pages.Count; p++)
        {
            var data = new X.SheetData();
            foreach (string line in pages[p])
            {
                // Tesseract keeps runs of spaces, so two or more mark a gap between columns.
                var cells = Regex.Split(line.Trim(), @"\s{2,}").Select(text => new X.Cell
                {
                    DataType = X.CellValues.InlineString,
                    InlineString = new X.InlineString(new X.Text(text)),
                });
                // The line is trimmed first so leading spaces don't make an empty first cell;
                // "Apples            42" becomes the two cells "Apples" and "42".
                data.Append(new X.Row(cells));
            }
            var sheet = workbook.AddNewPart<WorksheetPart>();
            sheet.Worksheet = new X.Worksheet(data);
            // Id links the sheet entry to its worksheet part, and SheetId counts from 1 to match
            // the sheet name.
            sheets.Append(new X.Sheet { Id = workbook.GetIdOfPart(sheet), SheetId = (uint)(p + 1), Name = $"Page {p + 1}" });
        }
        // The workbook element is created only after all pages are added, so it lists every sheet.
        workbook.Workbook = new X.Workbook(sheets);
    }
}
