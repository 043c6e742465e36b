using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;

namespace GreenPDF.Services
{
    /// <summary>
    /// Basic PDF utilities (split, merge, rotate, secure, compress) built on PdfSharp. The per-page,
    /// per-file and per-segment <c>progress</c> callbacks report how far an operation has got.
    /// </summary>
    public static class PdfToolsService
    {
        /// <summary>Thrown when a PDF is password-protected and a wrong/missing password was supplied.</summary>
        public sealed class PdfPasswordException : Exception
        {
            public PdfPasswordException() : base("Incorrect password.") { }
        }

        /// <summary>Open a PDF for READING, with an OPTIONAL user password. Throws <see cref="PdfPasswordException"/> if the file is encrypted and the password is wrong/missing.</summary>
        public static PdfDocument OpenRead(string path, string? password = null)
        {
            try
            {
                // An empty password is treated like null, so the plain overload is used and an
                // encrypted file ends in PdfPasswordException.
                return string.IsNullOrEmpty(password)
                    ? PdfReader.Open(path, PdfDocumentOpenMode.Import)
                    : PdfReader.Open(path, password, PdfDocumentOpenMode.Import);
            }
            catch (Exception ex) when (IsPasswordError(ex))
            {
                // Callers get one exception type for both a wrong and a missing password, so the
                // UI can prompt again without inspecting PdfSharp's message text.
                throw new PdfPasswordException();
            }
        }

        /// <summary>Open a PDF for MODIFYING, with an OPTIONAL user password.</summary>
        public static PdfDocument OpenModify(string path, string? password = null)
        {
            try
            {
                // Modify mode lets the returned document be changed and saved in place; the
                // password handling matches OpenRead.
                return string.IsNullOrEmpty(password)
                    ? PdfReader.Open(path, PdfDocumentOpenMode.Modify)
                    : PdfReader.Open(path, password, PdfDocumentOpenMode.Modify);
            }
            catch (Exception ex) when (IsPasswordError(ex))
            {
                throw new PdfPasswordException();
            }
        }

        /// <summary>True if the file is encrypted and cannot be opened without a password.</summary>
        public static bool IsEncrypted(string path)
        {
            try
            {
                // Opening without a password is the test itself: any non-password failure, such as
                // a corrupt file, propagates instead of returning false.
                using var _ = PdfReader.Open(path, PdfDocumentOpenMode.Import);
                return false;
            }
            catch (Exception ex) when (IsPasswordError(ex)) { return true; }
        }

        /// <summary>Detects PdfSharp's encryption exception without a hard dependency on its internal type name.</summary>
        private static bool IsPasswordError(Exception ex)
        {
            // The match is heuristic: any exception whose message mentions "password" or "decrypt"
            // counts as encryption, even if the cause is different.
            string msg = ex.Message ?? "";
            return msg.Contains("password", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("decrypt", StringComparison.OrdinalIgnoreCase)
                || ex.GetType().Name.Contains("Password", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parse a page-range string like "1-3,5,8-10" into a list of ZERO-BASED page indices,
        /// in the order given, clamped to [0, pageCount). Numbers outside the document are skipped.
        /// </summary>
        public static List<int> ParsePageRanges(string text, int pageCount)
        {
            var indices = new List<int>();
            foreach (string part in text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                // A leading minus makes the dash index 0, so "-3" is read as an empty start, fails
                // TryParse and is skipped rather than treated as negative.
                int dash = part.IndexOf('-');
                if (dash >= 0)
                {
                    if (int.TryParse(part[..dash], out int a) && int.TryParse(part[(dash + 1)..], out int b))
                    {
                        // Swap if the user typed the range backwards ("3-1").
                        if (a > b) (a, b) = (b, a);
                        // The range is clamped to the document: with 5 pages, "4-9" yields indices
                        // 3 and 4. Duplicates are kept, so "1-2,2" gives 0, 1, 1.
                        for (int p = Math.Max(1, a); p <= Math.Min(pageCount, b); p++) indices.Add(p - 1);
                    }
                }
                else if (int.TryParse(part, out int p) && p >= 1 && p <= pageCount)
                    indices.Add(p - 1);
            }
            // The result is empty when nothing parses or every number is out of range; callers
            // treat that as "nothing to output".
            return indices;
        }

        /// <summary>
        /// Split the PDF into fixed-size chunks of N pages each, writing into `outputDir` as
        /// SOURCENAME_part_1.pdf, _part_2.pdf, ... Progress callback fires per-page-written.
        /// </summary>
        public static int SplitEvery(string sourcePath, int pagesPerFile, string outputDir, string? password, Action<int, int>? progress = null)
        {
            using var src = OpenRead(sourcePath, password);
            int total = src.PageCount;
            int writtenTotal = 0;
            int parts = 0;
            string baseName = Path.GetFileNameWithoutExtension(sourcePath);

            // A pagesPerFile of zero never advances start and loops forever, and a negative value
            // runs start downward; callers must pass at least 1.
            for (int start = 0; start < total; start += pagesPerFile)
            {
                using var part = new PdfDocument();
                // The last chunk may be short: 10 pages at 4 per file gives parts of 4, 4 and 2
                // pages.
                for (int p = start; p < Math.Min(start + pagesPerFile, total); p++)
                {
                    part.AddPage(src.Pages[p]);
                    progress?.Invoke(++writtenTotal, total);
                }
                parts++;
                // Parts are numbered from 1 and existing files with the same name are overwritten.
                part.Save(Path.Combine(outputDir, $"{baseName}_part_{parts}.pdf"));
            }
            return parts;
        }

        /// <summary>
        /// Split per range spec, e.g. "1-3,4-6,7-10". Each range becomes its own output file named
        /// SOURCENAME_RANGE.pdf (with the spaces stripped). Invalid ranges are silently skipped.
        /// </summary>
        public static int SplitRanges(string sourcePath, string rangesText, string outputDir, string? password, Action<int, int>? progress = null)
        {
            using var src = OpenRead(sourcePath, password);
            int total = src.PageCount;
            string baseName = Path.GetFileNameWithoutExtension(sourcePath);
            string[] ranges = rangesText.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

            int done = 0;
            foreach (string r in ranges)
            {
                var indices = ParsePageRanges(r, total);
                // Ranges with no valid page produce no file and don't advance done, so the
                // reported progress can end below ranges.Length.
                if (indices.Count == 0) continue;

                using var part = new PdfDocument();
                foreach (int i in indices) part.AddPage(src.Pages[i]);
                // Only spaces are removed; the range text otherwise goes into the file name as
                // typed, so "1-3" gives NAME_1-3.pdf.
                string safeRange = r.Replace(" ", "");
                part.Save(Path.Combine(outputDir, $"{baseName}_{safeRange}.pdf"));

                done++;
                progress?.Invoke(done, ranges.Length);
            }
            return done;
        }

        /// <summary>Merge multiple PDFs in the given order. `passwords` (by file path) supplies any passwords for encrypted inputs; files without an entry are opened without a password.</summary>
        public static void Merge(IReadOnlyList<string> files, IReadOnlyDictionary<string, string> passwords, string outputPath, Action<int, int>? progress = null)
        {
            using var output = new PdfDocument();
            int processed = 0;
            foreach (string path in files)
            {
                // Lookup is by the exact path string, so a differently spelled path to the same
                // file gets no password.
                string? pw = passwords != null && passwords.TryGetValue(path, out var p) ? p : null;
                // Each source is disposed at the end of its iteration, after its pages have been
                // imported into output.
                using var src = OpenRead(path, pw);
                foreach (PdfPage page in src.Pages)
                    output.AddPage(page);
                progress?.Invoke(++processed, files.Count);
            }
            output.Save(outputPath);
        }

        /// <summary>
        /// Merge per-file with optional per-file page selection. `files[i]` is
        /// {filePath, ranges, password} where ranges is a string like "1-3,5" (1-based,
        /// or empty for ALL pages of that file). Total output is the concatenation in order.
        /// </summary>
        public static void MergeRanges(
            IReadOnlyList<(string Path, string Ranges, string? Password)> files,
            string outputPath,
            Action<string>? warn = null,
            Action<int, int>? progress = null)
        {
            using var output = new PdfDocument();
            int processed = 0;
            foreach (var (path, ranges, password) in files)
            {
                using var src = OpenRead(path, password);
                var pages = string.IsNullOrWhiteSpace(ranges)
                    ? Enumerable.Range(0, src.PageCount).ToList()
                    : ParsePageRanges(ranges, src.PageCount);
                // Page indices come in the order parsed, so "5,1" reverses pages and repeated
                // numbers duplicate pages in the result.
                foreach (int i in pages) output.AddPage(src.Pages[i]);
                // The warning fires after the loop, which adds nothing for an empty list; the file
                // still counts toward progress.
                if (pages.Count == 0)
                    warn?.Invoke("No valid pages selected for " + Path.GetFileName(path) + " — skipped.");
                progress?.Invoke(++processed, files.Count);
            }
            output.Save(outputPath);
        }

        /// <summary>Rotate all pages by the given angle (0/90/180/270). `zeroBasedPages`, when non-null, restricts the rotation to just those page indices (clockwise).</summary>
        public static void Rotate(string sourcePath, string outputPath, int angle, string? password, IEnumerable<int>? zeroBasedPages = null, Action<int, int>? progress = null)
        {
            using var src = OpenRead(sourcePath, password);
            using var dest = new PdfDocument();
            HashSet<int>? targets = zeroBasedPages != null ? new HashSet<int>(zeroBasedPages) : null;
            // The angle is normalised into [0, 360): -90 becomes 270 and 450 becomes 90.
            int norm = ((angle % 360) + 360) % 360;
            for (int i = 0; i < src.PageCount; i++)
            {
                PdfPage srcPage = src.Pages[i];
                PdfPage newPage = dest.AddPage(srcPage);
                // A null set rotates every page; an empty set rotates none. Out-of-range indices
                // are ignored.
                if (targets == null || targets.Contains(i))
                {
                    // The rotation adds to any existing /Rotate of the page: 270 plus 180 gives
                    // 90.
                    newPage.Rotate = (newPage.Rotate + norm) % 360;
                }
                progress?.Invoke(i + 1, src.PageCount);
            }
            dest.Save(outputPath);
        }

        /// <summary>
        /// Apply/replace a user password. Restrictions default to "allow everything"
        /// to keep the protection strictly about opening; pass an explicit `permissions` mask
        /// if you want to restrict printing/copying/editing.
        /// </summary>
        public static void SetPassword(string sourcePath, string outputPath, string newPassword,
                                       string? oldPassword = null,
                                       Action<int, int>? progress = null,
                                       string? ownerPassword = null,
                                       PdfPermissions permissions = PdfPermissions.All)
        {
            using var src = OpenRead(sourcePath, oldPassword);
            // Pages are copied into a fresh document, which is the one that gets encrypted.
            using var dest = new PdfDocument();
            int i = 0;
            foreach (PdfPage page in src.Pages)
            {
                dest.AddPage(page);
                progress?.Invoke(++i, src.PageCount);
            }
            PdfSecuritySettings sec = dest.SecuritySettings;
            sec.UserPassword    = newPassword;
            // Without an owner password, the user password doubles as owner only when nothing is
            // restricted; otherwise a random owner password keeps the limits binding on whoever
            // opens the file with the user password.
            sec.OwnerPassword   = ownerPassword ?? (permissions == PdfPermissions.All
                ? newPassword : Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
            sec.PermitPrint             = permissions.HasFlag(PdfPermissions.Print);
            // Full-quality printing follows the same Print flag; there is no separate switch.
            sec.PermitFullQualityPrint  = permissions.HasFlag(PdfPermissions.Print);
            sec.PermitExtractContent    = permissions.HasFlag(PdfPermissions.ExtractContent);
            sec.PermitModifyDocument    = permissions.HasFlag(PdfPermissions.Modify);
            sec.PermitAnnotations       = permissions.HasFlag(PdfPermissions.Annotations);
            sec.PermitFormsFill         = permissions.HasFlag(PdfPermissions.FormsFill);
            dest.Save(outputPath);
        }

        /// <summary>Re-write the pages without any security — only succeeds when `password` opens it (user OR owner).</summary>
        public static void RemovePassword(string sourcePath, string outputPath, string password, Action<int, int>? progress = null)
        {
            using var src = OpenRead(sourcePath, password);
            // The new document has no security settings set, so it is saved unencrypted.
            using var dest = new PdfDocument();
            int i = 0;
            foreach (PdfPage page in src.Pages)
            {
                dest.AddPage(page);
                progress?.Invoke(++i, src.PageCount);
            }
            dest.Save(outputPath);
        }

        /// <summary>
        /// Re-serialise the PDF with the best Flate compression setting.
        /// </summary>
        public static void Compress(string sourcePath, string outputPath, string? password, Action<int, int>? progress = null)
        {
            using var src = OpenRead(sourcePath, password);
            using var dest = new PdfDocument();
            int i = 0;
            foreach (PdfPage page in src.Pages)
            {
                dest.AddPage(page);
                progress?.Invoke(++i, src.PageCount);
            }
            // The setting has to be applied before Save, because it affects how streams are
            // written during serialisation.
            dest.Options.FlateEncodeMode = PdfFlateEncodeMode.BestCompression;
            dest.Save(outputPath);
        }

        /// <summary>Page count for a PDF, opened read-only. Throws <see cref="PdfPasswordException"/> if encrypted and no/wrong password.</summary>
        public static int GetPageCount(string path, string? password = null)
        {
            using var doc = OpenRead(path, password);
            return doc.PageCount;
        }
    }
}
