/*
 * Checks PrintLayoutEngine.ComputeSheet, which places pages on one sheet of paper, along with its
 * two list helpers ApplySubset and Chunk. Each layout test builds a PrintLayoutSettings and passes
 * page sizes in points through the Sheet helper. It then reads back the grid, the printable area
 * and one item per page, each with its cell, its placement in inches, its scale and its rotation.
 * The expected numbers use 72 points per inch and, unless a test sets them, the default paper with
 * no margins.
 */
using System.Drawing;
using GreenPDF.Services;

namespace GreenPDF.Tests;

public class PrintLayoutEngineTests
{
    private static readonly SizeF A4Portrait = new(595, 842);

    private static SheetLayout Sheet(PrintLayoutSettings s, params SizeF[] pages) => PrintLayoutEngine.ComputeSheet(s, pages);

    [Fact]
    public void ComputeSheet_ChoosesTheGridThatPrintsThePagesLargest()
    {
        // A4 paper, no margins: two portrait pages go one above the other, turned sideways.
        var two = Sheet(new PrintLayoutSettings { PagesPerSheet = 2 }, A4Portrait, A4Portrait);
        // One column of two rows gives each cell about 8.27 by 5.85 inches, so a page turned to
        // 11.69 by 8.27 scales by about 0.71, against 0.5 if left upright.
        Assert.Equal((1, 2), (two.Cols, two.Rows));
        Assert.All(two.Items, i => Assert.True(i.Rotated));
        // Y grows down the sheet, so the second page sits below the first.
        Assert.True(two.Items[1].Y > two.Items[0].Y);

        var four = Sheet(new PrintLayoutSettings { PagesPerSheet = 4 }, A4Portrait, A4Portrait, A4Portrait, A4Portrait);
        // In a 2 by 2 grid each cell is half the paper each way, so an upright page scales by 0.5,
        // while a turned one would only reach about 0.35.
        Assert.Equal((2, 2), (four.Cols, four.Rows));
        Assert.All(four.Items, i => Assert.False(i.Rotated));
        Assert.Equal(4, four.Items.Count);

        var six = Sheet(new PrintLayoutSettings { PagesPerSheet = 6 }, Enumerable.Repeat(A4Portrait, 6).ToArray());
        Assert.Equal((2, 3), (six.Cols, six.Rows));
        Assert.All(six.Items, i => Assert.True(i.Rotated));
    }

    [Fact]
    public void ComputeSheet_TurnsALandscapePageOnlyInAutoOrientation()
    {
        var landscapePage = new SizeF(842, 595);

        // Default settings use auto orientation and keep the A4 sheet upright, so the landscape
        // page is turned to fit it.
        var auto = Sheet(new PrintLayoutSettings(), landscapePage);
        Assert.True(auto.Items[0].Rotated);
        Assert.Equal((8.27, 11.69), (auto.SheetWidthIn, auto.SheetHeightIn));

        var portrait = Sheet(new PrintLayoutSettings { Orientation = PageOrientation.Portrait }, landscapePage);
        Assert.False(portrait.Items[0].Rotated);

        // Landscape turns the paper instead of the page.
        var landscape = Sheet(new PrintLayoutSettings { Orientation = PageOrientation.Landscape }, landscapePage);
        Assert.False(landscape.Items[0].Rotated);
        // The sheet size swaps to landscape paper, so the page fits without turning.
        Assert.Equal((11.69, 8.27), (landscape.SheetWidthIn, landscape.SheetHeightIn));
    }

    [Fact]
    public void ComputeSheet_ScalesThePageByTheSizingMode()
    {
        PrintLayoutSettings Letter(PageSizingMode mode) => new()
        {
            PaperWidthIn = 8.5, PaperHeightIn = 11, Orientation = PageOrientation.Portrait,
            SizeMode = mode, CustomScalePercent = 50,
        };
        var small = new SizeF(288, 216);   // 4 x 3 inches
        var large = new SizeF(1224, 1584); // 17 x 22 inches
        // The cell keeps a padding of 1.5% of its shorter side on each edge.
        double pad = 8.5 * 0.015;
        double fitSmall = Math.Min((8.5 - 2 * pad) / 4, (11 - 2 * pad) / 3);
        double fitLarge = Math.Min((8.5 - 2 * pad) / 17, (11 - 2 * pad) / 22);

        var actual = Sheet(Letter(PageSizingMode.Actual), small).Items[0];
        Assert.Equal(1, actual.Scale);
        // Actual keeps scale 1 and centres the 4 x 3 inch page on the 8.5 x 11 sheet: X = (8.5 -
        // 4) / 2 = 2.25 and Y = (11 - 3) / 2 = 4.
        Assert.Equal((2.25, 4.0, 4.0, 3.0), (actual.X, actual.Y, actual.Width, actual.Height));

        // Fit enlarges the small page until its width fills the padded cell: 8.245 / 4 is about
        // 2.06, which is less than 10.745 / 3.
        Assert.Equal(fitSmall, Sheet(Letter(PageSizingMode.Fit), small).Items[0].Scale, 9);
        // ShrinkOversized leaves a page that already fits at its own size.
        Assert.Equal(1, Sheet(Letter(PageSizingMode.ShrinkOversized), small).Items[0].Scale);
        // The 17 x 22 inch page is shrunk as Fit would do it, to about 8.245 / 17, or 0.485.
        Assert.Equal(fitLarge, Sheet(Letter(PageSizingMode.ShrinkOversized), large).Items[0].Scale, 9);
        // CustomScale takes CustomScalePercent, here 50 percent, whatever the page size.
        Assert.Equal(0.5, Sheet(Letter(PageSizingMode.CustomScale), large).Items[0].Scale);
    }

    [Fact]
    public void ComputeSheet_KeepsThePagesInsideTheMarginsAndCapsMarginsToThePaper()
    {
        var s = new PrintLayoutSettings
        {
            PaperWidthIn = 8.5, PaperHeightIn = 11,
            MarginLeftIn = 1, MarginRightIn = 0.5, MarginTopIn = 0.25, MarginBottomIn = 0.75,
        };
        var sheet = Sheet(s, new SizeF(612, 792));
        // The printable area is the paper less the margins: width 8.5 - 1 - 0.5 = 7 and height 11
        // - 0.25 - 0.75 = 10.
        Assert.Equal((1, 0.25, 7, 10), (sheet.PrintableX, sheet.PrintableY, sheet.PrintableW, sheet.PrintableH));
        var item = sheet.Items[0];
        // With one page per sheet, the single cell covers the whole printable area.
        Assert.Equal((1, 0.25, 7, 10), (item.CellX, item.CellY, item.CellW, item.CellH));
        Assert.True(item.X >= 1 && item.X + item.Width <= 8 && item.Y >= 0.25 && item.Y + item.Height <= 10.25);

        // Margins wider than the paper leave the smallest printable strip, not a negative one.
        var squeezed = Sheet(new PrintLayoutSettings { PaperWidthIn = 8.5, MarginLeftIn = 10, MarginRightIn = 3 }, new SizeF(612, 792));
        // The left margin is capped at the paper width, 8.5, and the printable width is held at
        // 0.1 inch.
        Assert.Equal((8.5, 0.1), (squeezed.PrintableX, squeezed.PrintableW));
    }

    [Fact]
    public void ApplySubsetAndChunk_PickOddOrEvenPageNumbersAndGroupThemIntoSheets()
    {
        int[] pages = [5, 4, 3, 2, 1, 0];
        // Odd and even are page numbers (index + 1), and the order given stays.
        Assert.Equal([4, 2, 0], PrintLayoutEngine.ApplySubset(pages, PageSubset.OddOnly));
        Assert.Equal([5, 3, 1], PrintLayoutEngine.ApplySubset(pages, PageSubset.EvenOnly));
        Assert.Equal(pages, PrintLayoutEngine.ApplySubset(pages, PageSubset.All));

        var sheets = PrintLayoutEngine.Chunk([0, 1, 2, 3, 4], 2).ToList();
        // Chunk cuts the list into groups of the given size and leaves the remainder in a shorter
        // last group.
        Assert.Equal([[0, 1], [2, 3], [4]], sheets);
    }
}
