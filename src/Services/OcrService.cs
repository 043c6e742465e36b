namespace GreenPDF.Services;

/// <summary>
/// Finds the Tesseract OCR command-line program, which the OCR menu runs on every page.
/// </summary>
public static class OcrService
{
    public static bool TryFindTesseract(out string tesseractExe, out string missing)
    {
        string exe = OperatingSystem.IsWindows() ? "tesseract.exe" : "tesseract";
        // PATH comes first, so an install the user chose wins over the usual install folders.
        var folders = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Concat(new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tesseract-OCR"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Tesseract-OCR"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Tesseract-OCR"),
            });
        foreach (string folder in folders)
        {
            string candidate = Path.Combine(folder, exe);
            if (File.Exists(candidate))
            {
                tesseractExe = candidate;
                missing = "";
                return true;
            }
        }
        tesseractExe = "";
        missing = "Tesseract OCR was not found.\n\nInstall Tesseract OCR (with the English language data) into " +
                  "Program Files\\Tesseract-OCR, or add the folder that holds tesseract.exe to PATH, then try again.";
        return false;
    }
}
