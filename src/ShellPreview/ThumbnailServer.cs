using GreenPDF.Services;
using PDFtoImage;

namespace GreenPDF.ShellPreview;

/// <summary>
/// The hidden <c>--thumbnail-server</c> process that the shell's thumbnail handler starts once and
/// keeps for many files. Each request is one line on standard input, <c>PDF path TAB size in
/// pixels</c>; each answer is one line on standard output: the first page as a base64 PNG that fits
/// within size x size, or an empty line when the file can't be rendered. It ends with its input.
/// </summary>
public static class ThumbnailServer
{
    public static void Run()
    {
        string? request;
        while ((request = Console.In.ReadLine()) != null)
        {
            Console.Out.WriteLine(Answer(request));
            // The handler waits for each answer before it sends the next request.
            Console.Out.Flush();
        }
    }

    private static string Answer(string request)
    {
        try
        {
            string[] parts = request.Split('\t');
            if (parts.Length != 2 || !int.TryParse(parts[1], out int size) || size <= 0) return "";
            var page = PdfRenderService.GetPageSizePoints(parts[0], 0);
            // The longer side gets the full size and PDFium scales the other to keep the aspect.
            var options = page.Width >= page.Height
                ? new RenderOptions(Width: size, WithAspectRatio: true)
                : new RenderOptions(Height: size, WithAspectRatio: true);
            return Convert.ToBase64String(PdfRenderService.RenderPagePng(parts[0], 0, options));
        }
        catch
        {
            return "";
        }
    }
}
