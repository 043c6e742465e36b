using System.Runtime.CompilerServices;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace GreenPDF.Tests;

/// <summary>Makes the test PDFs with PDFsharp, and a temporary folder for each test's files.</summary>
public static class TestPdf
{
    /// <summary>
    /// Points LocalApplicationData ($XDG_DATA_HOME) and the profile at a temporary folder before any
    /// test runs, so no test touches a real profile's settings.
    /// </summary>
    [ModuleInitializer]
    internal static void IsolateProfile()
    {
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch { } };
        string home = NewFolder();
        // GetFolderPath gives an empty path for a folder that doesn't exist.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, "data")).FullName);
        Environment.SetEnvironmentVariable("HOME", home);
        if (OperatingSystem.IsWindows()) GlobalFontSettings.UseWindowsFontsUnderWindows = true;
        else GlobalFontSettings.FontResolver = new DejaVuFontResolver();
    }

    /// <summary>Every file of one test run, deleted when the run ends.</summary>
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "GreenPDF-tests-" + Guid.NewGuid().ToString("N"));

    public static string NewFolder()
    {
        string dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// One page per entry, each with its own size in points, so a test can tell the pages apart by
    /// their width. A page with text gets it in large print, one line per entry.
    /// </summary>
    public static string Make(string path, params (double Width, double Height, string[] Lines)[] pages)
    {
        using var doc = new PdfDocument();
        foreach (var (width, height, lines) in pages)
        {
            var page = doc.AddPage();
            page.Width = XUnit.FromPoint(width);
            page.Height = XUnit.FromPoint(height);
            if (lines.Length == 0) continue;
            using var g = XGraphics.FromPdfPage(page);
            var font = new XFont("DejaVu Sans", 28);
            for (int i = 0; i < lines.Length; i++)
                g.DrawString(lines[i], font, XBrushes.Black, 30, 60 + i * 45);
        }
        doc.Save(path);
        return path;
    }

    /// <summary>Pages of the given widths and a height of 400 points, without text.</summary>
    public static string MakeWidths(string path, params double[] widths)
        => Make(path, widths.Select(w => (w, 400.0, Array.Empty<string>())).ToArray());

    public static string Encrypt(string path, string userPassword)
    {
        string encrypted = Path.ChangeExtension(path, ".locked.pdf");
        Services.PdfToolsService.SetPassword(path, encrypted, userPassword);
        return encrypted;
    }

    /// <summary>The widths of the pages, in points and in page order.</summary>
    public static List<double> Widths(string path, string? password = null)
    {
        using var doc = Services.PdfToolsService.OpenRead(path, password);
        return doc.Pages.Cast<PdfPage>().Select(p => Math.Round(p.Width.Point)).ToList();
    }

    private sealed class DejaVuFontResolver : IFontResolver
    {
        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) => new("DejaVuSans");

        public byte[] GetFont(string faceName) => File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
    }
}
