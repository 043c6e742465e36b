using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using GreenPDF.Windows;

using System.Security.Cryptography.X509Certificates;

namespace GreenPDF.Services;

/// <summary>
/// Checks the update manifest, then downloads and verifies the installer before it is returned to
/// the caller.
/// </summary>
public static class UpdateService
{
    private const string ManifestUrl = "https://brinovik.example/software/GreenPDF/manifest.json";
    private const string PublisherCertThumbprint = "14A7221FEBF96AE83D84444B48BF20304AD71107";

    /// <summary>
    /// Fetches the update manifest, from <paramref name="manifestUrl"/> when it is set (the
    /// update_manifest_url setting). Returns null on network error or parse failure.
    /// </summary>
    public static async Task<UpdateInfo?> FetchLatestAsync(string? manifestUrl = null)
    {
        try
        {
            // The short timeout keeps an update check from stalling.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var json = await http.GetStringAsync(string.IsNullOrEmpty(manifestUrl) ? ManifestUrl : manifestUrl);
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            // Only "version" is required. GetString throws on a non-string value, and the catch
            // below turns that into null.
            var version = r.TryGetProperty("version", out var v) ? v.GetString() : null;
            if (version == null) return null;
            return new UpdateInfo(
                Version: version,
                DownloadUrl: r.TryGetProperty("download_url", out var d) ? d.GetString() : null,
                Sha256: r.TryGetProperty("sha256", out var s) ? s.GetString() : null,
                Notes: r.TryGetProperty("notes", out var n) ? n.GetString() : null);
        }
        catch { return null; }
    }

    /// <summary>
    /// Downloads the installer (with progress) and verifies its SHA-256.
    /// Returns the local path on success, null on cancel/failure.
    /// </summary>
    public static async Task<string?> DownloadInstallerAsync(Window? owner, UpdateInfo info)
    {
        if (string.IsNullOrEmpty(info.DownloadUrl)) return null;

        var tempDir = Path.Combine(Path.GetTempPath(), "GreenPDF");
        Directory.CreateDirectory(tempDir);

        // Use a unique filename so concurrent processes don't collide on the same file.
        var fileName = Path.GetFileNameWithoutExtension(Path.GetFileName(new Uri(info.DownloadUrl!).LocalPath));
        // The name always ends in .exe, whatever the URL's extension. For ".../setup.msi" it
        // becomes "setup-<ticks>.exe".
        var tempFile = Path.Combine(tempDir, $"{fileName}-{DateTime.UtcNow.Ticks}.exe");

        // Clean up stale installers (older than 1 day) to avoid accumulation
        foreach (var old in Directory.GetFiles(tempDir, "*.exe"))
        {
            // A file that is locked or already gone is skipped, so cleanup never stops the
            // download.
            try
            {
                var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(old);
                if (age > TimeSpan.FromDays(1))
                    File.Delete(old);
            }
            catch { }
        }

        var prog = new ProgressWindow("Downloading update") { Owner = owner };
        prog.Show();
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // ResponseHeadersRead streams the body instead of buffering it. The progress window's
            // token cancels the request.
            using var resp = await http.GetAsync(info.DownloadUrl!, HttpCompletionOption.ResponseHeadersRead, prog.Token);
            resp.EnsureSuccessStatusCode();

            // Without Content-Length, total is 0 and no progress is shown. For 512000 of 2048000
            // bytes, the window shows 25% and "500 KB".
            long total = resp.Content.Headers.ContentLength ?? 0;
            await using var src = await resp.Content.ReadAsStreamAsync(prog.Token);
            await using var dst = File.Create(tempFile);

            var buffer = new byte[81920];
            long readTotal = 0;
            int read;
            while ((read = await src.ReadAsync(buffer, prog.Token)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, read), prog.Token);
                readTotal += read;
                if (total > 0)
                    prog.SetProgress((int)(readTotal * 100 / total), 100, $"Downloading update... {readTotal / 1024} KB");
            }
            // The file must be closed here, not at scope end, so hashing reads every byte and a
            // failed check can delete it.
            await dst.DisposeAsync();
            prog.Close();

            // Verify installer integrity when the manifest provides a hash
            if (!string.IsNullOrEmpty(info.Sha256))
            {
                var verifyWin = new ProgressWindow("Verifying") { Owner = owner };
                verifyWin.Show();
                try
                {
                    verifyWin.SetProgress(0, 1, "Verifying SHA-256...");
                    await using var fs = File.OpenRead(tempFile);
                    var hash = await SHA256.HashDataAsync(fs, verifyWin.Token);
                    // The handle is released before a mismatch deletes the file.
                    await fs.DisposeAsync();
                    var computed = Convert.ToHexString(hash);
                    verifyWin.Close();
                    // Convert.ToHexString yields uppercase, so case is ignored when comparing to
                    // the manifest.
                    if (!computed.Equals(info.Sha256!, StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(tempFile); } catch { }
                        MessageBox.Show(owner,
                            "The downloaded file failed integrity verification and was deleted.\n\n" +
                            "This may indicate a corrupted or tampered download. Please try again.",
                            "Verification Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                        return null;
                    }
                }
                catch (Exception)
                {
                    // Rethrowing hands control to the outer handlers, which delete the file.
                    // Cancelling this window ends silently.
                    verifyWin.Close();
                    throw;
                }
            }

            // Always verify the installer is signed by the publisher
            if (!VerifyInstallerSignature(tempFile))
            {
                try { File.Delete(tempFile); } catch { }
                MessageBox.Show(owner,
                    "The downloaded installer is not signed by BrinoVik and was deleted.\n\n" +
                    "This may indicate a corrupted or tampered download. Please try again.",
                    "Verification Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }

            return tempFile;
        }
        catch (OperationCanceledException)
        {
            prog.Close();
            // Cancellation shows no message; the partial file is removed.
            try { File.Delete(tempFile); } catch { }
            return null;
        }
        catch (Exception ex)
        {
            prog.Close();
            try { File.Delete(tempFile); } catch { }
            MessageBox.Show(owner, "Download failed:\n" + ex.Message, "Download", MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
    }

    /// <summary>True if <paramref name="latest"/> is a newer version than <paramref name="current"/>.</summary>
    public static bool IsNewer(string latest, string current)
    {
        // Compare major.minor.patch only — treat any prerelease suffix as equal
        // so e.g. "4.0.0-beta1" == "4.0.0" for auto-update purposes.
        // No known latest version (nothing saved yet) is never an update.
        if (string.IsNullOrWhiteSpace(latest)) return false;
        // If either string fails to parse, any difference counts as newer: "nightly" vs "4.0.0" is
        // true.
        if (!TryParseVersion(latest, out var lv, out var lPre) ||
            !TryParseVersion(current, out var cv, out var cPre))
            return latest != current;
        var cmp = lv.CompareTo(cv);
        // "4.1.0" vs "4.0.9" is true. "4.0.0" vs "4.0.0-beta1" is true. "4.0.0-beta2" vs
        // "4.0.0-beta1" is false.
        if (cmp != 0) return cmp > 0;
        // Same version number: newer only if latest is stable and current is prerelease
        return !lPre && cPre;
    }

    /// <summary>
    /// Drops a leading v and everything from the first '-'. "v4.2.1-rc1" gives 4.2.1 marked
    /// prerelease. A bare "4" fails because Version needs major.minor.
    /// </summary>
    internal static bool TryParseVersion(string s, out Version v, out bool isPrerelease)
    {
        v = new Version(0, 0); isPrerelease = false;
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s.Trim();
        if (s.StartsWith('v') || s.StartsWith('V')) s = s[1..];
        int idx = s.IndexOf('-');
        if (idx >= 0) { isPrerelease = true; s = s[..idx]; }
        return Version.TryParse(s, out v!);
    }

    /// <summary>
    /// Verifies that a file is signed with the publisher's code-signing certificate.
    /// WinVerifyTrust validates the signature over the file and its certificate chain, then the
    /// certificate thumbprint is checked against the hardcoded publisher thumbprint.
    /// Returns true if valid, false otherwise.
    /// </summary>
    public static bool VerifyInstallerSignature(string path)
    {
        try
        {
            if (!IsSignatureValid(path)) return false;
            // The signer certificate is read only after WinVerifyTrust accepted the file. A
            // reissued certificate has a new thumbprint and is rejected until the constant
            // changes.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            return cert.Thumbprint.Equals(PublisherCertThumbprint, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>True if WinVerifyTrust (Authenticode, no UI) accepts the file's signature.</summary>
    private static bool IsSignatureValid(string path)
    {
        var file = new WinTrustFileInfo { cbStruct = Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = path };
        // WinTrustData holds the file info by pointer, so it needs an unmanaged copy.
        IntPtr pFile = Marshal.AllocHGlobal(file.cbStruct);
        try
        {
            Marshal.StructureToPtr(file, pFile, false);
            // WTD_UI_NONE = 2, WTD_CHOICE_FILE = 1; WINTRUST_ACTION_GENERIC_VERIFY_V2.
            var data = new WinTrustData { cbStruct = Marshal.SizeOf<WinTrustData>(), dwUIChoice = 2, dwUnionChoice = 1, pFile = pFile };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            // An hwnd of -1 means no interactive user. Any nonzero result counts as untrusted.
            return WinVerifyTrust(new IntPtr(-1), ref action, ref data) == 0;
        }
        finally
        {
            // DestroyStructure frees the marshalled path string and must run before the block
            // itself is freed.
            Marshal.DestroyStructure<WinTrustFileInfo>(pFile);
            Marshal.FreeHGlobal(pFile);
        }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);

    /// <summary>
    /// The field order and sizes must mirror the native struct. cbStruct tells the API which layout
    /// it received.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public int cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile, pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public int cbStruct;
        public IntPtr pPolicyCallbackData, pSIPClientData;
        public int dwUIChoice, fdwRevocationChecks, dwUnionChoice;
        public IntPtr pFile;
        public int dwStateAction;
        public IntPtr hWVTStateData, pwszURLReference;
        public int dwProvFlags, dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
