using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace GreenPDF.Views;

/// <summary>
/// One PDF tab: a WebView2 showing the file in Mozilla's PDF.js viewer, which the build copies into
/// the program's pdfjs folder. The runtime's own PDF viewer can't tell the host its page or zoom,
/// PDF.js can.
/// </summary>
public class PdfViewerTab : UserControl
{
    // The viewer and the PDF are both served from this one made-up origin, since the viewer
    // refuses a file from another origin. Nothing is fetched from the network for it.
    private const string Origin = "https://greenpdf.invalid";
    private static readonly string ViewerFolder = Path.Combine(AppContext.BaseDirectory, "pdfjs");

    private readonly WebView2 _web = new();

    public string PdfPath { get; private set; }

    /// <summary>The viewer's print button or Ctrl+P; MainWindow opens GreenPDF's print dialog.</summary>
    public event EventHandler PrintRequested;

    public PdfViewerTab()
    {
        Content = _web;
    }

    public async void OpenPdfPath(string path)
    {
        PdfPath = path;
        try
        {
            await _web.EnsureCoreWebView2Async(await App.GetWebView2EnvironmentAsync());
            var core = _web.CoreWebView2;
            core.ProcessFailed += (_, e) => App.HandleWebView2ProcessFailed(e);
            core.AddWebResourceRequestedFilter(Origin + "/*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, e) => e.Response = Serve(core.Environment, new Uri(e.Request.Uri));
            core.WebMessageReceived += (_, e) =>
            {
                if (e.TryGetWebMessageAsString() == "print") PrintRequested?.Invoke(this, EventArgs.Empty);
            };
            // The viewer sets its own window.print while it loads, for its print button and for
            // Ctrl+P; once it has loaded, both are routed to the host instead of the browser's
            // printing.
            core.NavigationCompleted += async (_, _) =>
                await core.ExecuteScriptAsync("window.print = () => window.chrome.webview.postMessage('print');");

            string file = "/doc/" + Uri.EscapeDataString(Path.GetFileName(path));
            core.Navigate($"{Origin}/web/viewer.html?file={Uri.EscapeDataString(file)}");
        }
        catch (Exception ex)
        {
            App.HandleWebView2Failure(ex);
        }
    }

    private CoreWebView2WebResourceResponse Serve(CoreWebView2Environment env, Uri uri)
    {
        // Every /doc/ address is this tab's PDF; the name in it is only for the viewer's title.
        string file = uri.AbsolutePath.StartsWith("/doc/")
            ? PdfPath
            : Path.Combine(ViewerFolder, uri.AbsolutePath.TrimStart('/'));
        if (!File.Exists(file))
            return env.CreateWebResourceResponse(null, 404, "Not Found", "");

        string type = Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".html" => "text/html",
            ".js" => "text/javascript",
            ".css" => "text/css",
            ".svg" => "image/svg+xml",
            ".gif" => "image/gif",
            ".pdf" => "application/pdf",
            ".properties" => "text/plain; charset=utf-8",
            _ => "application/octet-stream",
        };
        var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return env.CreateWebResourceResponse(stream, 200, "OK", $"Content-Type: {type}\nContent-Length: {stream.Length}");
    }

    public Task<int> GetCurrentPageAsync() => EvalIntAsync("PDFViewerApplication.page");

    public Task<int> GetTotalPagesAsync() => EvalIntAsync("PDFViewerApplication.pagesCount");

    public async Task<string> GetZoomTextAsync()
    {
        string json = await EvalAsync(
            "PDFViewerApplication.pdfDocument ? Math.round(PDFViewerApplication.pdfViewer.currentScale * 100) + '%' : ''");
        return json.StartsWith('"') ? JsonSerializer.Deserialize<string>(json) : "";
    }

    /// <summary>Closes the document in the viewer and releases the WebView2 of a closed tab.</summary>
    public async Task CleanupAsync()
    {
        try { await EvalAsync("PDFViewerApplication.close()"); }
        catch { }
        _web.Dispose();
    }

    private async Task<int> EvalIntAsync(string expression)
        => int.TryParse(await EvalAsync(expression), out int value) ? value : 0;

    /// <summary>The script's result as JSON; "null" before the viewer is there.</summary>
    private async Task<string> EvalAsync(string expression)
        => _web.CoreWebView2 == null ? "null" : await _web.CoreWebView2.ExecuteScriptAsync(expression);
}
