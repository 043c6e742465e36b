/*
 * Tests ConvertService end to end with the real Tesseract. A two-page PDF with known words is
 * converted into each output kind and the result is read back. The tests also check that an
 * encrypted file needs its password, that cancellation stops between pages, and that a failing
 * Tesseract (a small script in its place) reports its own error text.
 */
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using GreenPDF.Services;
using PdfSharp.Pdf;
using W = DocumentFormat.OpenXml.Wordprocessing;
using X = DocumentFormat.OpenXml.Spreadsheet;

namespace GreenPDF.Tests;

/// <summary>Runs the real Tesseract OCR program, found the way the OCR menu finds it.</summary>
public class ConvertServiceTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _dir = TestPdf.NewFolder();
    private readonly string _tesseract;

    public ConvertServiceTests()
    {
        // The missing text becomes the failure message, so a machine without Tesseract shows the
        // install hint.
        Assert.True(OcrService.TryFindTesseract(out _tesseract, out string missing), missing);
    }

    /// <summary>Two pages with known words; the first line has two columns far apart.</summary>
    private string TwoPages() => TestPdf.Make(Path.Combine(_dir, "scan.pdf"),
        (420, 200, ["Apples            42", "Pears"]), (420, 200, ["Invoice total"]));

    /// <summary>
    /// Records each progress call. When a token source is given, the callback cancels it after the
    /// first page, so the check before the second page throws.
    /// </summary>
    private async Task<List<(int Done, int Total)>> Convert(ConvertService.Kind kind, string pdf, string output,
                                                          string? password = null, CancellationTokenSource? cts = null)
    {
        var progress = new List<(int, int)>();
        await ConvertService.ConvertAsync(kind, pdf, output, _tesseract, (done, total) =>
        {
            progress.Add((done, total));
            cts?.Cancel();
        }, cts?.Token ?? default, password);
        return progress;
    }

    /// <summary>
    /// Collapses every whitespace run to one space, so "Apples            42" compares as "Apples
    /// 42".
    /// </summary>
    private static string Words(string text) => Regex.Replace(text, @"\s+", " ").Trim();

    /// <summary>
    /// Reduces each paragraph to its words, or to a marker when it holds a break, so the page
    /// structure can be compared as a flat list.
    /// </summary>
    private static List<string> DocxParagraphs(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        return doc.MainDocumentPart!.Document!.Body!.Elements<W.Paragraph>()
            .Select(p => p.Descendants<W.Break>().Any() ? "<page break>" : Words(string.Concat(p.Descendants<W.Text>().Select(t => t.Text))))
            .ToList();
    }

    [Fact]
    public async Task PdfOcr_WritesASearchablePdfWithTheWordsOfEachPageInOrder()
    {
        string output = Path.Combine(_dir, "scan_ocr.pdf");
        var progress = await Convert(ConvertService.Kind.PdfOcr, TwoPages(), output);

        // One progress call per page, with one-based counts.
        Assert.Equal([(1, 2), (2, 2)], progress);
        using var doc = PdfToolsService.OpenRead(output);
        // Tesseract writes its invisible text as hex strings of UTF-16 code units.
        var pages = doc.Pages.Cast<PdfPage>().Select(page => Words(string.Join(" ",
            Regex.Matches(Encoding.Latin1.GetString(page.Contents.CreateSingleContent().Stream.UnfilteredValue), "<([0-9A-Fa-f]+)>")
                 .Select(m => Encoding.BigEndianUnicode.GetString(System.Convert.FromHexString(m.Groups[1].Value))))));
        // The searchable PDF keeps one page per source page, and each page's hidden text is in
        // reading order.
        Assert.Equal(["Apples 42 Pears", "Invoice total"], pages);
    }

    [Fact]
    public async Task Docx_WritesEachPagesLinesAsParagraphsWithAPageBreakBetween()
    {
        string output = Path.Combine(_dir, "scan_ocr.docx");
        await Convert(ConvertService.Kind.Docx, TwoPages(), output);

        // A line is one paragraph; the column gap survives only as spaces, which Words collapses.
        Assert.Equal(["Apples 42", "Pears", "<page break>", "Invoice total"], DocxParagraphs(output));
    }

    [Fact]
    public async Task Excel_WritesASheetPerPageWithALineARowSplitIntoCellsAtWideGaps()
    {
        string output = Path.Combine(_dir, "scan_ocr.xlsx");
        await Convert(ConvertService.Kind.Excel, TwoPages(), output);

        using var doc = SpreadsheetDocument.Open(output, false);
        var workbook = doc.WorkbookPart!;
        var sheets = workbook.Workbook!.Descendants<X.Sheet>().Select(sheet => (sheet.Name!.Value,
            ((WorksheetPart)workbook.GetPartById(sheet.Id!)).Worksheet!.Descendants<X.Row>()
                .Select(r => r.Elements<X.Cell>().Select(c => c.InnerText).ToArray()).ToArray()));
        // The wide gap on page 1 splits the first line into two cells, while the single space in
        // "Invoice total" keeps it as one cell.
        Assert.Equal([("Page 1", [["Apples", "42"], ["Pears"]]), ("Page 2", [["Invoice total"]])], sheets);
    }

    [Fact]
    public async Task AnEncryptedPdfConvertsWithItsPassword()
    {
        string locked = TestPdf.Encrypt(TwoPages(), "pw");
        string output = Path.Combine(_dir, "locked_ocr.docx");

        // Without the password the conversion stops at the page count with PdfPasswordException.
        await Assert.ThrowsAsync<PdfRenderService.PdfPasswordException>(() => Convert(ConvertService.Kind.Docx, locked, output));
        await Convert(ConvertService.Kind.Docx, locked, output, "pw");
        Assert.Equal(["Apples 42", "Pears", "<page break>", "Invoice total"], DocxParagraphs(output));
    }

    [Fact]
    public async Task ACancelledTokenStopsBeforeTheNextPageAndWritesNothing()
    {
        string output = Path.Combine(_dir, "cancelled.docx");
        // The progress callback cancels as soon as the first page is done.
        using var cts = new CancellationTokenSource();

        // ThrowsAnyAsync also accepts types derived from OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Convert(ConvertService.Kind.Docx, TwoPages(), output, null, cts));
        // The writers never ran, so no output file exists.
        Assert.False(File.Exists(output));
    }

    [Fact]
    public async Task ATesseractErrorEndsInItsOwnMessage()
    {
        // A script that prints an error to standard error and exits with 1 stands in for
        // Tesseract; on Windows it is a .cmd batch file.
        string fake = Path.Combine(_dir, OperatingSystem.IsWindows() ? "tesseract.cmd" : "tesseract");
        File.WriteAllText(fake, OperatingSystem.IsWindows()
            ? "@echo Error opening data file eng.traineddata 1>&2\r\n@exit /b 1\r\n"
            : "#!/bin/sh\necho 'Error opening data file eng.traineddata' >&2\nexit 1\n");
        // On Unix the script needs its execute bit before Process.Start can run it.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(fake, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ConvertService.ConvertAsync(ConvertService.Kind.Excel, TwoPages(), Path.Combine(_dir, "x.xlsx"), fake, null, default));
        // The exception message carries Tesseract's standard error, so the real cause reaches the
        // user.
        Assert.Contains("Error opening data file eng.traineddata", ex.Message);
    }
}
