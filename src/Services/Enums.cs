/*
 * Option sets for page sizing, page subsets, orientation and PDF permissions. PdfPermissions is a
 * bit-flag set whose All value combines its five permission bits.
 */
namespace GreenPDF.Services;

public enum PageSizingMode
{
    Actual,
    Fit,
    ShrinkOversized,
    CustomScale
}

public enum PageSubset
{
    All,
    OddOnly,
    EvenOnly
}

public enum PageOrientation
{
    Auto,
    Portrait,
    Landscape
}

[Flags]
public enum PdfPermissions
{
    None = 0,
    Print = 1 << 0,
    ExtractContent = 1 << 1,
    Modify = 1 << 2,
    Annotations = 1 << 3,
    FormsFill = 1 << 4,
    All = Print | ExtractContent | Modify | Annotations | FormsFill
}
