/*
 * Renders a scaled preview of one printed sheet. The sheet's inch sizes are fitted into the
 * control with a 12-pixel margin on each side and centred. A shadowed white paper, a dashed
 * outline of the printable area and each layout item are drawn in that order. Items are matched by
 * index to PageImages, and each item is clipped to its cell. Setting either dependency property
 * invalidates rendering, so OnRender runs again.
 */
using System.Windows;
using System.Windows.Controls;

namespace GreenPDF.Controls;

/// <summary>
/// Draws a print-preview sheet: the paper, its printable area and the page images
/// placed in their cells.
/// </summary>
public class PrintPreviewCanvas : FrameworkElement
{
    public static readonly DependencyProperty SheetProperty =
        DependencyProperty.Register(nameof(Sheet), typeof(Services.SheetLayout), typeof(PrintPreviewCanvas),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty PageImagesProperty =
        DependencyProperty.Register(nameof(PageImages), typeof(IReadOnlyList<System.Windows.Media.ImageSource>), typeof(PrintPreviewCanvas),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public Services.SheetLayout? Sheet
    {
        get => (Services.SheetLayout?)GetValue(SheetProperty);
        set => SetValue(SheetProperty, value);
    }

    public IReadOnlyList<System.Windows.Media.ImageSource>? PageImages
    {
        get => (IReadOnlyList<System.Windows.Media.ImageSource>?)GetValue(PageImagesProperty);
        set => SetValue(PageImagesProperty, value);
    }

    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        var bg = new Rect(new Point(0, 0), RenderSize);
        dc.DrawRectangle(
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(250, 250, 250)),
            null, bg);

        var sheet = Sheet;
        // Returns after the background when there is no sheet or its size is not positive, which
        // would otherwise divide by zero or flip the scale below.
        if (sheet == null || sheet.SheetWidthIn <= 0 || sheet.SheetHeightIn <= 0) return;
        // Math.Max keeps the scale positive when the control is smaller than its margins.
        double availW = Math.Max(1, RenderSize.Width - 24);
        double availH = Math.Max(1, RenderSize.Height - 24);
        // One uniform scale keeps the sheet's aspect ratio. For example, a 424x324 control and an
        // 8.5x11 sheet give min(400/8.5, 300/11) ≈ 27.27 px per inch, so the sheet is about
        // 232x300 px and placed at (96, 12).
        double scale = Math.Min(availW / sheet.SheetWidthIn, availH / sheet.SheetHeightIn);
        double sw = sheet.SheetWidthIn * scale;
        double sh = sheet.SheetHeightIn * scale;
        double ox = (RenderSize.Width - sw) / 2;
        double oy = (RenderSize.Height - sh) / 2;
        double Px(double inch) => ox + inch * scale;
        double Py(double inch) => oy + inch * scale;

        var shadow = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(80, 180, 180, 180));
        // The shadow is drawn first and offset 5 px, so the paper drawn next covers all of it
        // except the lower-right edge.
        dc.DrawRectangle(shadow, null, new Rect(ox + 5, oy + 5, sw, sh));
        dc.DrawRectangle(System.Windows.Media.Brushes.White, new System.Windows.Media.Pen(
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(187, 187, 187)), 1),
            new Rect(ox, oy, sw, sh));

        var printableRect = new Rect(Px(sheet.PrintableX), Py(sheet.PrintableY),
            sheet.PrintableW * scale, sheet.PrintableH * scale);
        var dashed = new System.Windows.Media.Pen(
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(140, 158, 158, 158)), 0.75)
        { DashStyle = System.Windows.Media.DashStyles.Dash };
        dc.DrawRectangle(null, dashed, printableRect);

        var images = PageImages;
        for (int i = 0; i < sheet.Items.Count; i++)
        {
            var it = sheet.Items[i];
            // Negative item sizes are clamped to zero because a WPF Rect cannot have a negative
            // width or height.
            var r = new Rect(Px(it.X), Py(it.Y), Math.Max(0, it.Width * scale), Math.Max(0, it.Height * scale));
            var cell = new Rect(Px(it.CellX), Py(it.CellY), it.CellW * scale, it.CellH * scale);
            // Each PushClip is matched by the Pop below. Without the Pop, the clip would carry
            // over to the next item and to the grid lines.
            dc.PushClip(new System.Windows.Media.RectangleGeometry(cell));
            // An item with no matching non-null image gets a faint placeholder rectangle instead.
            if (images != null && i < images.Count && images[i] is { } image)
                dc.DrawImage(image, r);
            else
                dc.DrawRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(30, 158, 158, 158)), null, r);
            dc.Pop();

            // Cell outlines are drawn only for layouts with more than one cell, after the clip is
            // popped so they are not cropped.
            if (sheet.Cols * sheet.Rows > 1)
                dc.DrawRectangle(null, new System.Windows.Media.Pen(
                    new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(60, 117, 117, 117)), 0.5), cell);
        }
    }
}
