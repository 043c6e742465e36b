/*
 * Lays out its children left to right in one row, all at the same width. Measure and arrange each
 * compute that width from the panel width and the child count, aiming for 180 px and never going
 * below 100 px. The height is that of the tallest child.
 */
using System.Windows;
using System.Windows.Controls;

namespace GreenPDF.Controls;

public class UniformTabPanel : Panel
{
    private const double StandardWidth = 180;
    private const double MinTabWidth = 100;
    private const double MaxTabWidth = 250;

    protected override Size MeasureOverride(Size availableSize)
    {
        double available = availableSize.Width;
        // An unbounded or zero width is replaced by 900 so the width computation below stays
        // finite.
        if (double.IsInfinity(available) || available <= 0)
            available = 900; // default assumed width

        int count = InternalChildren.Count;
        if (count == 0)
            return new Size(0, 0);

        double totalStandard = count * StandardWidth;
        double tabWidth;
        // For example, 5 tabs in 600 px get 120 each, 3 tabs in 900 px stay at 180, and 10 tabs in
        // 600 px hit the 100 minimum.
        if (totalStandard >= available)
            tabWidth = Math.Max(MinTabWidth, available / count);
        else
            tabWidth = Math.Min(StandardWidth, Math.Max(MinTabWidth, available / count));
        tabWidth = Math.Min(tabWidth, MaxTabWidth);

        double maxHeight = 0;
        var childSize = new Size(tabWidth, availableSize.Height);
        foreach (UIElement child in InternalChildren)
        {
            child.Measure(childSize);
            maxHeight = Math.Max(maxHeight, child.DesiredSize.Height);
        }
        if (double.IsInfinity(availableSize.Height))
            maxHeight = Math.Max(maxHeight, 30);

        // The reported width is capped at the available width even when the minimum makes the row
        // wider.
        return new Size(
            Math.Min(available, tabWidth * count),
            maxHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        int count = InternalChildren.Count;
        if (count == 0)
            return finalSize;

        double available = finalSize.Width;
        // This must match the measure computation, or children would be measured at one width and
        // arranged at another.
        double totalStandard = count * StandardWidth;
        double tabWidth;
        if (totalStandard >= available)
            tabWidth = Math.Max(MinTabWidth, available / count);
        else
            tabWidth = Math.Min(StandardWidth, Math.Max(MinTabWidth, available / count));
        tabWidth = Math.Min(tabWidth, MaxTabWidth);

        double x = 0;
        foreach (UIElement child in InternalChildren)
        {
            child.Arrange(new Rect(x, 0, tabWidth, finalSize.Height));
            x += tabWidth;
        }
        return finalSize;
    }
}
