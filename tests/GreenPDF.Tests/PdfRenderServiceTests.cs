/*
 * Checks PdfRenderService's page count, page size in points, and the mapping of a missing or wrong
 * password to PdfPasswordException.
 */
using GreenPDF.Services;

namespace GreenPDF.Tests;

public class PdfRenderServiceTests
{
    private readonly string _dir = TestPdf.NewFolder();

    [Fact]
    public void PageCountAndPageSizesInPoints()
    {
        // A4 portrait, then US Letter landscape.
        string pdf = TestPdf.Make(Path.Combine(_dir, "sizes.pdf"),
            (595, 842, Array.Empty<string>()), (792, 612, Array.Empty<string>()));

        Assert.Equal(2, PdfRenderService.GetPageCount(pdf));
        var portrait = PdfRenderService.GetPageSizePoints(pdf, 0);
        var landscape = PdfRenderService.GetPageSizePoints(pdf, 1);
        // Sizes come back as floats, so they are rounded before being compared.
        Assert.Equal((595f, 842f), (MathF.Round(portrait.Width), MathF.Round(portrait.Height)));
        Assert.Equal((792f, 612f), (MathF.Round(landscape.Width), MathF.Round(landscape.Height)));
    }

    [Fact]
    public void AMissingOrWrongPasswordEndsInPdfPasswordException()
    {
        string pdf = TestPdf.Encrypt(TestPdf.MakeWidths(Path.Combine(_dir, "plain.pdf"), 300, 400, 500), "secret");

        // A missing password and a wrong one end in the same exception type.
        Assert.Throws<PdfRenderService.PdfPasswordException>(() => PdfRenderService.GetPageCount(pdf));
        Assert.Throws<PdfRenderService.PdfPasswordException>(() => PdfRenderService.GetPageSizePoints(pdf, 0, "wrong"));
        Assert.Equal(3, PdfRenderService.GetPageCount(pdf, "secret"));
        // Index 1 is the second page, the one made 400 points wide.
        Assert.Equal(400f, MathF.Round(PdfRenderService.GetPageSizePoints(pdf, 1, "secret").Width));
    }
}
