/*
 * Tests PdfToolsService's split, merge, compress, rotate, password and page-range features. Source
 * pages differ only in width in points, so reading the widths back shows which pages ended up in
 * each output and in what order.
 */
using GreenPDF.Services;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace GreenPDF.Tests;

public class PdfToolsServiceTests
{
    private readonly string _dir = TestPdf.NewFolder();

    /// <summary>
    /// Makes one page per width; widths 101 to 105 act as labels for pages 1 to 5.
    /// </summary>
    private string Source(string name, params double[] widths) => TestPdf.MakeWidths(Path.Combine(_dir, name), widths);

    [Fact]
    public void SplitEvery_WritesNumberedPartsOfNPages()
    {
        string src = Source("report.pdf", 101, 102, 103, 104, 105);
        string outDir = Directory.CreateDirectory(Path.Combine(_dir, "out")).FullName;
        var progress = new List<int>();

        // Five pages in parts of two give three files holding 2, 2 and 1 pages; progress is
        // reported once per page.
        Assert.Equal(3, PdfToolsService.SplitEvery(src, 2, outDir, null, (done, _) => progress.Add(done)));

        Assert.Equal([101, 102], TestPdf.Widths(Path.Combine(outDir, "report_part_1.pdf")));
        Assert.Equal([103, 104], TestPdf.Widths(Path.Combine(outDir, "report_part_2.pdf")));
        Assert.Equal([105], TestPdf.Widths(Path.Combine(outDir, "report_part_3.pdf")));
        Assert.Equal([1, 2, 3, 4, 5], progress);
    }

    [Fact]
    public void SplitRanges_OneFilePerRangeAndNoneForARangeWithoutValidPages()
    {
        string src = Source("report.pdf", 101, 102, 103, 104, 105);
        string outDir = Directory.CreateDirectory(Path.Combine(_dir, "out")).FullName;

        // The backwards range 3-1 becomes pages 1 to 3 and 5 is page 5; 8-9 lies beyond the 5
        // pages and yields no file, so the count is 2.
        Assert.Equal(2, PdfToolsService.SplitRanges(src, "3-1, 8-9, 5", outDir, null));

        // Part files are named after the range text as typed, including a backwards range.
        Assert.Equal([101, 102, 103], TestPdf.Widths(Path.Combine(outDir, "report_3-1.pdf")));
        Assert.Equal([105], TestPdf.Widths(Path.Combine(outDir, "report_5.pdf")));
        // Only two files exist, which confirms that no file was written for 8-9.
        Assert.Equal(2, Directory.GetFiles(outDir).Length);
    }

    [Fact]
    public void Merge_JoinsFilesInOrderAndOpensAnEncryptedOneWithItsPassword()
    {
        string a = Source("a.pdf", 101, 102);
        string b = TestPdf.Encrypt(Source("b.pdf", 201, 202, 203), "pw-b");
        string output = Path.Combine(_dir, "merged.pdf");

        // Files are joined in list order, here b before a, and the dictionary gives the password
        // for a path.
        PdfToolsService.Merge([b, a], new Dictionary<string, string> { [b] = "pw-b" }, output);

        Assert.Equal([201, 202, 203, 101, 102], TestPdf.Widths(output));
        // Leaving out an encrypted file's password makes the whole merge fail.
        Assert.Throws<PdfToolsService.PdfPasswordException>(() =>
            PdfToolsService.Merge([a, b], new Dictionary<string, string>(), Path.Combine(_dir, "no.pdf")));
    }

    [Fact]
    public void MergeRanges_TakesEachFilesPagesInTheGivenOrderAndWarnsOfAFileWithNone()
    {
        string a = Source("a.pdf", 101, 102, 103);
        string b = Source("b.pdf", 201, 202);
        string c = TestPdf.Encrypt(Source("c.pdf", 301), "pw-c");
        string output = Path.Combine(_dir, "custom.pdf");
        var warnings = new List<string>();

        // a gives 3, 1-2, 2, so 103, 101, 102, 102, with duplicates kept. b's blank selection
        // takes all of its pages. c has one page, so 7 selects nothing and c is skipped with a
        // warning.
        PdfToolsService.MergeRanges([(a, "3,1-2,2", null), (b, " ", null), (c, "7", "pw-c")], output, warnings.Add);

        Assert.Equal([103, 101, 102, 102, 201, 202], TestPdf.Widths(output));
        Assert.Equal(["No valid pages selected for c.locked.pdf — skipped."], warnings);
    }

    [Fact]
    public void Compress_KeepsEveryPage()
    {
        string src = TestPdf.Make(Path.Combine(_dir, "text.pdf"),
            (300, 400, ["Compress me", "and me"]), (310, 400, Array.Empty<string>()));
        string output = Path.Combine(_dir, "small.pdf");

        PdfToolsService.Compress(src, output, null);

        Assert.Equal([300, 310], TestPdf.Widths(output));
        // Compression must never make the file larger than its source.
        Assert.True(new FileInfo(output).Length <= new FileInfo(src).Length);
    }

    [Fact]
    public void Rotate_AddsToTheExistingRotationOfAllOrOfTheChosenPages()
    {
        string src = Source("turn.pdf", 101, 102, 103);
        string turned = Path.Combine(_dir, "turned.pdf");
        // A null page list rotates every page.
        PdfToolsService.Rotate(src, turned, 270, null);
        Assert.Equal([270, 270, 270], Rotations(turned));

        // Custom Rotate: only pages 1 and 3, on top of the 270 they already have.
        string custom = Path.Combine(_dir, "custom.pdf");
        // The 180 adds to the existing 270, and 450 wraps to 90; page 2 is left at 270.
        PdfToolsService.Rotate(turned, custom, 180, null, PdfToolsService.ParsePageRanges("1,3", 3));
        Assert.Equal([90, 270, 90], Rotations(custom));
    }

    private static List<int> Rotations(string path)
    {
        // The file is opened in Import mode just to read the rotation of each page.
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        return doc.Pages.Cast<PdfPage>().Select(p => p.Rotate).ToList();
    }

    [Fact]
    public void SetPassword_NeedsTheUserPasswordOpensWithTheOwnerOneAndSetsThePermissions()
    {
        string src = Source("open.pdf", 101, 102);
        string output = Path.Combine(_dir, "locked.pdf");

        // Sets both a user and an owner password and allows only printing and form filling.
        PdfToolsService.SetPassword(src, output, "user-pw", null, null, "owner-pw", PdfPermissions.Print | PdfPermissions.FormsFill);

        // The source is left unencrypted; only the output is encrypted.
        Assert.False(PdfToolsService.IsEncrypted(src));
        Assert.True(PdfToolsService.IsEncrypted(output));
        // A wrong password fails to open the file with PdfPasswordException.
        Assert.Throws<PdfToolsService.PdfPasswordException>(() => PdfToolsService.OpenRead(output, "nope"));
        Assert.Equal([101, 102], TestPdf.Widths(output, "user-pw"));
        Assert.Equal([101, 102], TestPdf.Widths(output, "owner-pw"));

        using var doc = PdfToolsService.OpenRead(output, "owner-pw");
        var sec = doc.SecuritySettings;
        // Only the print and form-filling rights are granted.
        Assert.Equal((true, false, false, false, true),
            (sec.PermitPrint, sec.PermitModifyDocument, sec.PermitExtractContent, sec.PermitAnnotations, sec.PermitFormsFill));

        // Without an owner password, the user password opens the file but gives no owner rights
        // over the limits, so it can't open it for changes.
        string limited = Path.Combine(_dir, "limited.pdf");
        // Sets only a user password and allows printing.
        PdfToolsService.SetPassword(src, limited, "user-pw", permissions: PdfPermissions.Print);
        Assert.Equal([101, 102], TestPdf.Widths(limited, "user-pw"));
        Assert.Throws<PdfToolsService.PdfPasswordException>(() => PdfToolsService.OpenModify(limited, "user-pw"));
    }

    [Fact]
    public void RemovePassword_WritesAnUnencryptedCopyOnlyWithTheRightPassword()
    {
        string locked = TestPdf.Encrypt(Source("open.pdf", 101, 102), "pw");
        string output = Path.Combine(_dir, "free.pdf");

        // A wrong password writes no output at all.
        Assert.Throws<PdfToolsService.PdfPasswordException>(() => PdfToolsService.RemovePassword(locked, output, "wrong"));
        Assert.False(File.Exists(output));

        PdfToolsService.RemovePassword(locked, output, "pw");
        Assert.False(PdfToolsService.IsEncrypted(output));
        Assert.Equal([101, 102], TestPdf.Widths(output));
    }

    [Fact]
    public void ParsePageRanges_ReadsOneBasedRangesIntoZeroBasedPagesOfTheDocument()
    {
        // With 5 pages, "1-3, 5" becomes 0, 1, 2, 4. In "4-9,0-1,6", 4-9 is clamped to pages 3 and
        // 4, 0-1 to page 0, and 6 is dropped. In "-3,a-b,x,,2,1-", only "2" is well formed.
        Assert.Equal([0, 1, 2, 4], PdfToolsService.ParsePageRanges("1-3, 5", 5));
        // Backwards ranges are turned round; duplicates and the given order stay.
        Assert.Equal([1, 2, 3, 0, 0], PdfToolsService.ParsePageRanges("4-2,1,1", 5));
        // Ranges are clamped to the document; single pages outside it are dropped.
        Assert.Equal([3, 4, 0], PdfToolsService.ParsePageRanges("4-9,0-1,6", 5));
        // Malformed parts are skipped.
        Assert.Equal([1], PdfToolsService.ParsePageRanges("-3,a-b,x,,2,1-", 5));
        // A range lying wholly beyond the document gives an empty list, not an exception.
        Assert.Empty(PdfToolsService.ParsePageRanges("7-9", 5));
    }
}
