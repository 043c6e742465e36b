// Stand-in for BrinoVik's update server, which can't be had here: a .NET 10 file-based program
// that serves GreenPDF's update manifest and one installer file on localhost.
//
//   dotnet run stubs/UpdateServer.cs -- <installer file> <version> [port]
//
// http://localhost:<port>/manifest.json answers with the given version, the download address
// below and the SHA-256 of the file as it is on disk at the time of the request;
// http://localhost:<port>/download/<file name> answers with the file's bytes. The port is 8765
// unless given. Point GreenPDF at it with the update_manifest_url setting (see the README).
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: dotnet run stubs/UpdateServer.cs -- <installer file> <version> [port]");
    return 2;
}
string file = Path.GetFullPath(args[0]);
string version = args[1];
int port = args.Length > 2 ? int.Parse(args[2]) : 8765;
string prefix = $"http://localhost:{port}/";
string downloadPath = "/download/" + Uri.EscapeDataString(Path.GetFileName(file));

var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Manifest at {prefix}manifest.json, serving {file} as version {version}. Ctrl+C stops.");

while (true)
{
    var ctx = listener.GetContext();
    var res = ctx.Response;
    try
    {
        string path = ctx.Request.Url!.AbsolutePath;
        if (path == "/manifest.json")
        {
            byte[] sha;
            using (var fs = File.OpenRead(file)) sha = SHA256.HashData(fs);
            var body = new MemoryStream();
            using (var json = new Utf8JsonWriter(body))
            {
                json.WriteStartObject();
                json.WriteString("version", version);
                json.WriteString("download_url", prefix.TrimEnd('/') + downloadPath);
                json.WriteString("sha256", Convert.ToHexString(sha));
                json.WriteString("notes", $"GreenPDF {version}, served from {file}.");
                json.WriteEndObject();
            }
            res.ContentType = "application/json";
            res.ContentLength64 = body.Length;
            body.WriteTo(res.OutputStream);
        }
        else if (path == downloadPath)
        {
            using var fs = File.OpenRead(file);
            res.ContentType = "application/octet-stream";
            res.ContentLength64 = fs.Length;
            fs.CopyTo(res.OutputStream);
        }
        else res.StatusCode = 404;
        Console.WriteLine($"{ctx.Request.HttpMethod} {path} -> {res.StatusCode}");
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine(ex.Message);
        try { res.StatusCode = 500; } catch { }
    }
    finally { res.Close(); }
}
