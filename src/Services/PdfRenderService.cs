using System;
using System.Drawing;
using System.IO;
using System.Windows.Media.Imaging;
using PDFtoImage;
using PDFtoImage.Exceptions;

namespace GreenPDF.Services
{
    /// <summary>
    /// Reads page counts and sizes and renders pages through PDFium (PDFtoImage). Each call opens
    /// the file on its own, so the print preview, the print job and the OCR conversion can read one
    /// file from several threads at once.
    /// </summary>
    public static class PdfRenderService
    {
        /// <summary>Thrown when a PDF is password-protected and a wrong/missing password was supplied.</summary>
        public sealed class PdfPasswordException : Exception
        {
            public PdfPasswordException() : base("Incorrect password.") { }
        }

        /// <summary>Page count for a PDF. Throws <see cref="PdfPasswordException"/> if encrypted and no/wrong password.</summary>
        public static int GetPageCount(string path, string? password = null)
            => Open(path, pdf => Conversion.GetPageCount(pdf, false, password));

        /// <summary>The size of one zero-based page in points (1/72 inch).</summary>
        public static SizeF GetPageSizePoints(string path, int pageIndex, string? password = null)
            => Open(path, pdf => Conversion.GetPageSize(pdf, pageIndex, false, password));

        /// <summary>
        /// One zero-based page as PNG bytes. This is the form that runs on every system; the
        /// Windows image types below are made from it.
        /// </summary>
        public static byte[] RenderPagePng(string path, int pageIndex, RenderOptions options, string? password = null)
            => Open(path, pdf =>
            {
                using var png = new MemoryStream();
                Conversion.SavePng(png, pdf, pageIndex, false, password, options);
                return png.ToArray();
            });

        /// <summary>
        /// A page for the print preview. It is frozen, so a worker thread can make it and the UI
        /// thread can draw it.
        /// </summary>
        public static BitmapSource RenderPageImage(string path, int pageIndex, int dpi, string? password = null, bool grayscale = false)
        {
            using var png = new MemoryStream(RenderPagePng(path, pageIndex, new RenderOptions(Dpi: dpi, Grayscale: grayscale), password));
            // OnLoad decodes the whole image now, so the stream can be closed on return.
            BitmapSource image = BitmapFrame.Create(png, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            image.Freeze();
            return image;
        }

        /// <summary>A page for the printer; the caller disposes it.</summary>
        public static Bitmap RenderPageBitmap(string path, int pageIndex, int dpi, string? password = null, bool grayscale = false)
        {
            using var png = new MemoryStream(RenderPagePng(path, pageIndex, new RenderOptions(Dpi: dpi, Grayscale: grayscale), password));
            // A Bitmap made from a stream needs that stream for its whole life, so a copy that
            // owns its pixels is returned instead.
            using var decoded = new Bitmap(png);
            return new Bitmap(decoded);
        }

        private static T Open<T>(string path, Func<Stream, T> read)
        {
            using var pdf = File.OpenRead(path);
            try { return read(pdf); }
            catch (PdfPasswordProtectedException) { throw new PdfPasswordException(); }
        }
    }
}
