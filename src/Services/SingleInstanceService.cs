/*
 * Keeps one running copy of the app. A named mutex decides which process is primary. A later
 * process sends its file paths to the primary over a named pipe, as newline-separated UTF-8 text.
 * The primary, after StartListening, accepts one pipe connection at a time in a background loop.
 * It raises FilesReceived with the paths from each message. Dispose stops the loop and releases
 * the mutex.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;

namespace GreenPDF.Services;

public sealed class SingleInstanceService : IDisposable
{
    private const string MutexName = "GreenPDFInstance_Mutex";
    private const string PipeName  = "GreenPDFInstance";

    private Mutex? _mutex;
    private CancellationTokenSource? _cts;

    public bool IsPrimary { get; private set; }
    public event Action<string[]>? FilesReceived;

    /// Acquire the named mutex. Returns true if this process is the first instance.
    public bool TryBecomePrimary()
    {
        // created is true only when this call made the mutex, and the process then owns it. A
        // later process closes its handle at once and keeps none.
        _mutex = new Mutex(initiallyOwned: true, MutexName, out bool created);
        IsPrimary = created;
        if (!created) { _mutex.Dispose(); _mutex = null; }
        return IsPrimary;
    }

    /// Send file paths to the running primary instance. Returns false if unreachable.
    public static bool ForwardToPrimary(IEnumerable<string> paths, int timeoutMs = 2000)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Throws, and so returns false, if no primary accepts within timeoutMs.
            client.Connect(timeoutMs);
            // Each path ends with a newline, e.g. ["a.pdf","b.pdf"] gives "a.pdf\nb.pdf\n". A path
            // containing a newline would be split in two by the receiver.
            var msg = string.Join('\n', paths) + "\n";
            var bytes = Encoding.UTF8.GetBytes(msg);
            client.Write(bytes, 0, bytes.Length);
            client.Flush();
            return true;
        }
        catch { return false; }
    }

    /// Start listening for incoming file paths. Call once on startup (primary only).
    public void StartListening()
    {
        if (!IsPrimary) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(() => ListenLoopAsync(ct), ct);
    }

    private async Task ListenLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                // A new server instance is made for each connection, after the last one is
                // disposed.
                server = new NamedPipeServerStream(PipeName, PipeDirection.In,
                    maxNumberOfServerInstances: NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

                await server.WaitForConnectionAsync(ct);

                using var ms = new MemoryStream();
                var buf = new byte[8192];
                int read;
                // Reads until the client closes its end, when ReadAsync returns 0.
                while (server.IsConnected && (read = await server.ReadAsync(buf, ct)) > 0)
                    ms.Write(buf, 0, read);

                var text = Encoding.UTF8.GetString(ms.ToArray());
                // Entries are trimmed and empty ones dropped, so the trailing newline adds no
                // blank path.
                var paths = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (paths.Length > 0)
                    FilesReceived?.Invoke(paths);
            }
            catch (OperationCanceledException) { break; }
            catch { /* ignore transient errors, keep listening */ }
            finally { server?.Dispose(); }
        }
    }

    public void Dispose()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        // A mutex is owned by the thread that acquired it, so this must run on the thread that
        // called TryBecomePrimary.
        _mutex?.ReleaseMutex();
        _mutex?.Dispose();
    }
}
