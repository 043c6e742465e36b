/*
 * Checks that SettingsService keeps typed values across Save and Load, and that a key read as the
 * wrong type gives the fallback. It also checks that Reset deletes the file and stops a later Save
 * of an earlier instance from writing its values back. Finally, SmallJsonFile must store and read
 * back a single string per file in the config folder.
 */
using GreenPDF.Services;

namespace GreenPDF.Tests;

/// <summary>
/// All in one class, so they run one after another: they share the settings folder, which the
/// module initializer points at a temporary folder.
/// </summary>
public class SettingsServiceTests
{
    [Fact]
    public void ValuesSurviveSaveAndLoad_AndAValueOfTheWrongTypeGivesTheFallback()
    {
        // Starting from no file keeps values left by the other test from showing up here.
        SettingsService.Reset();
        var s = SettingsService.Load();
        s.Set("last_dir", "/home/pdfs");
        s.Set("win_w", 1024.5);
        s.Set("recent_files", new List<string> { "b.pdf", "a.pdf" });
        s.Set("auto_update_check", true);
        s.Save();

        var loaded = SettingsService.Load();
        // Keys match without regard to case.
        Assert.Equal("/home/pdfs", loaded.GetString("LAST_DIR"));
        // A NaN fallback makes a lost value fail the comparison instead of passing by chance.
        Assert.Equal(1024.5, loaded.Get<double>("win_w", double.NaN));
        Assert.Equal(["b.pdf", "a.pdf"], loaded.Get<List<string>>("recent_files"));
        Assert.True(loaded.GetBool("auto_update_check"));

        // A stored value that can't be read as the asked type gives the fallback: the string read
        // as bool gives false, and the list read as long gives 7.
        Assert.False(loaded.GetBool("last_dir", false));
        Assert.Equal(7L, loaded.Get<long>("recent_files", 7L));
        Assert.Equal("none", loaded.GetString("missing", "none"));
    }

    [Fact]
    public void AfterResetASaveWritesNoneOfTheOldValuesBack()
    {
        var s = SettingsService.Load();
        s.Set("disable_gpu", true);
        s.Set("last_dir", "/home/pdfs");
        s.Save();

        Assert.True(SettingsService.Reset());
        Assert.False(File.Exists(SettingsService.SettingsPath));
        // MainWindow saves the window place when it closes, after the reset.
        s.Save();

        var reloaded = SettingsService.Load();
        // The instance s still held both values, yet its Save after the reset brings none of them
        // back.
        Assert.False(reloaded.GetBool("disable_gpu"));
        Assert.Equal("", reloaded.GetString("last_dir"));
    }

    [Fact]
    public void SmallJsonFile_KeepsOneStringPerFile()
    {
        SmallJsonFile.WriteString("last_printer.json", "printer_name", "Office Printer");
        Assert.Equal("Office Printer", SmallJsonFile.ReadString("last_printer.json", "printer_name"));
        Assert.Null(SmallJsonFile.ReadString("last_printer.json", "paper_size"));
        Assert.Null(SmallJsonFile.ReadString("never_written.json", "printer_name"));

        File.WriteAllText(Path.Combine(SettingsService.ConfigDir, "last_paper.json"), "{\"paper_size\": 4}");
        // A number under the key is not a string, so ReadString gives null, as it does for a
        // missing key.
        Assert.Null(SmallJsonFile.ReadString("last_paper.json", "paper_size"));
    }
}
