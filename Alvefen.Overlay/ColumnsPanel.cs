using System.Windows;
using System.Windows.Controls;

namespace Alvefen.Overlay;

/// <summary>
/// Lays its children out in as many equal columns as fit at
/// <see cref="MinColumnWidth"/> (at least one), row by row, with the given gaps.
/// </summary>
public sealed class ColumnsPanel : Panel
{
    public double MinColumnWidth { get; set; } = 150;
    public double ColumnGap { get; set; }
    public double RowGap { get; set; }

    private int ColumnsFor(double width)
    {
        if (double.IsInfinity(width) || double.IsNaN(width)) return Math.Max(1, InternalChildren.Count);
        var columns = (int)Math.Floor((width + ColumnGap) / (Math.Max(1, MinColumnWidth) + ColumnGap));
        return Math.Clamp(columns, 1, Math.Max(1, InternalChildren.Count));
    }

    private double ColumnWidth(double width, int columns)
        => double.IsInfinity(width) || double.IsNaN(width)
            ? MinColumnWidth
            : Math.Max(0, (width - ColumnGap * (columns - 1)) / columns);

    protected override Size MeasureOverride(Size availableSize)
    {
        var columns = ColumnsFor(availableSize.Width);
        var columnWidth = ColumnWidth(availableSize.Width, columns);
        double height = 0, rowHeight = 0;
        var count = 0;
        foreach (UIElement child in InternalChildren)
        {
            child.Measure(new Size(columnWidth, double.PositiveInfinity));
            if (child.Visibility == Visibility.Collapsed) continue;
            rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            if (++count % columns == 0)
            {
                height += rowHeight + RowGap;
                rowHeight = 0;
            }
        }
        if (count % columns != 0) height += rowHeight;
        else if (count > 0) height -= RowGap;
        var used = Math.Min(count, columns);
        var width = used == 0 ? 0 : columnWidth * used + ColumnGap * (used - 1);
        return new Size(double.IsInfinity(availableSize.Width) ? width : availableSize.Width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var columns = ColumnsFor(finalSize.Width);
        var columnWidth = ColumnWidth(finalSize.Width, columns);
        var visible = InternalChildren.Cast<UIElement>().Where(c => c.Visibility != Visibility.Collapsed).ToList();
        double y = 0;
        for (var start = 0; start < visible.Count; start += columns)
        {
            var row = visible.Skip(start).Take(columns).ToList();
            var rowHeight = row.Max(c => c.DesiredSize.Height);
            for (var i = 0; i < row.Count; i++)
                row[i].Arrange(new Rect(i * (columnWidth + ColumnGap), y, columnWidth, rowHeight));
            y += rowHeight + RowGap;
        }
        return finalSize;
    }
}
