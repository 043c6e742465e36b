/*
 * Feeds ThumbnailServer.Run request lines of a path, a tab and a size through standard input, then
 * reads its answers from standard output, one line per request. A success comes back as a base64
 * PNG and a failure as an empty line.
 */
using GreenPDF.ShellPreview;

namespace GreenPDF.Tests;

public class ThumbnailServerTests
{
    [Fact]
    public void AnswersEachRequestLineWithAFittingPngOrAnEmptyLine()
    {
        string dir = TestPdf.NewFolder();
        string pdf = TestPdf.Make(Path.Combine(dir, "wide.pdf"), (800, 400, Array.Empty<string>()), (300, 900, Array.Empty<string>()));
        string notPdf = Path.Combine(dir, "notes.pdf");
        File.WriteAllText(notPdf, "not a PDF");

        var output = new StringWriter();
        var (stdin, stdout) = (Console.In, Console.Out);
        Console.SetIn(new StringReader($"{pdf}\t128\n{notPdf}\t128\n"));
        Console.SetOut(output);
        try { ThumbnailServer.Run(); }
        finally { Console.SetIn(stdin); Console.SetOut(stdout); }

        string[] answers = output.ToString().Split(Environment.NewLine);
        // Each answer ends with a newline, so splitting leaves an empty third part after the two
        // answers.
        Assert.Equal(3, answers.Length);
        Assert.Equal("", answers[1]);
        Assert.Equal("", answers[2]);

        byte[] png = Convert.FromBase64String(answers[0]);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        // The PNG header holds the width and height, big-endian, at bytes 16 and 20.
        int width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16));
        int height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20));
        // The thumbnail follows the first page, 800 by 400, fitted into 128: width 128 and height
        // 128 * 400 / 800 = 64.
        Assert.Equal((128, 64), (width, height));
    }
}
