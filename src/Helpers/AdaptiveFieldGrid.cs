/*
 * Lays out its children in rows of equal-width columns, adding a column only while every column
 * can stay at least the minimum width, up to MaxColumns. Both measure and arrange call BuildRows
 * with the width they receive, so the two passes split the children into rows the same way
 * whenever those widths match. A child marked FullWidth ends the current row and takes a row of
 * its own that spans the whole width. Each row is as tall as its tallest child, and RowGap is
 * added only between rows.
 */
using System.Windows;
using System.Windows.Controls;

namespace SalonManagement.Helpers;

/// <summary>
/// Two-column field layout that wraps below a minimum column width.
/// </summary>
public sealed class AdaptiveFieldGrid : Panel
{
    /// <summary>
    /// Default 280; when BuildRows counts columns it never uses less than 120, even if this is set
    /// lower.
    /// </summary>
    public static readonly DependencyProperty MinColumnWidthProperty =
        DependencyProperty.Register(
            nameof(MinColumnWidth),
            typeof(double),
            typeof(AdaptiveFieldGrid),
            new FrameworkPropertyMetadata(280d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty ColumnGapProperty =
        DependencyProperty.Register(
            nameof(ColumnGap),
            typeof(double),
            typeof(AdaptiveFieldGrid),
            new FrameworkPropertyMetadata(16d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty RowGapProperty =
        DependencyProperty.Register(
            nameof(RowGap),
            typeof(double),
            typeof(AdaptiveFieldGrid),
            new FrameworkPropertyMetadata(12d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty MaxColumnsProperty =
        DependencyProperty.Register(
            nameof(MaxColumns),
            typeof(int),
            typeof(AdaptiveFieldGrid),
            new FrameworkPropertyMetadata(2, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Attached to children. AffectsParentMeasure makes a change on a child re-measure the grid,
    /// because the flag changes how rows are split.
    /// </summary>
    public static readonly DependencyProperty FullWidthProperty =
        DependencyProperty.RegisterAttached(
            "FullWidth",
            typeof(bool),
            typeof(AdaptiveFieldGrid),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    public static void SetFullWidth(DependencyObject element, bool value) =>
        element.SetValue(FullWidthProperty, value);

    public static bool GetFullWidth(DependencyObject element) =>
        (bool)element.GetValue(FullWidthProperty);

    public double MinColumnWidth
    {
        get => (double)GetValue(MinColumnWidthProperty);
        set => SetValue(MinColumnWidthProperty, value);
    }

    public double ColumnGap
    {
        get => (double)GetValue(ColumnGapProperty);
        set => SetValue(ColumnGapProperty, value);
    }

    public double RowGap
    {
        get => (double)GetValue(RowGapProperty);
        set => SetValue(RowGapProperty, value);
    }

    public int MaxColumns
    {
        get => (int)GetValue(MaxColumnsProperty);
        set => SetValue(MaxColumnsProperty, value);
    }

    /// <summary>
    /// Each cell is measured at the width BuildRows assigned it and with unlimited height, so
    /// children wrap to the column width and report their natural height.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var rows = BuildRows(availableSize.Width);
        var totalHeight = 0d;

        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            var rowHeight = 0d;
            foreach (var cell in row)
            {
                cell.Child.Measure(new Size(cell.Width, double.PositiveInfinity));
                rowHeight = Math.Max(rowHeight, cell.Child.DesiredSize.Height);
            }

            totalHeight += rowHeight;
            if (rowIndex < rows.Count - 1)
                totalHeight += RowGap;
        }

        // With no width limit, BuildRows uses a single column of max(MinColumnWidth, 280), so the
        // reported width is the widest row rather than infinity.
        var width = double.IsInfinity(availableSize.Width)
            ? RowsWidth(rows)
            : availableSize.Width;

        return new Size(Math.Max(0, width), Math.Max(0, totalHeight));
    }

    /// <summary>
    /// Row heights come from DesiredSize set in the last measure pass; no child is measured again
    /// here.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        var rows = BuildRows(finalSize.Width);
        var y = 0d;

        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            var rowHeight = 0d;
            var x = 0d;

            foreach (var cell in row)
                rowHeight = Math.Max(rowHeight, cell.Child.DesiredSize.Height);

            foreach (var cell in row)
            {
                // DesiredSize may be NaN; Rect requires non-NaN dimensions.
                var height = cell.Child.DesiredSize.Height;
                if (double.IsNaN(height) || height < 0)
                    height = 0;
                // Children shorter than their row are placed at the top at their own height and
                // are not stretched to fill the row.
                if (height > rowHeight)
                    height = rowHeight;

                cell.Child.Arrange(new Rect(x, y, cell.Width, height));
                // The gap is added after every cell, but it only matters between cells of the same
                // row because x resets for each row.
                x += cell.Width + ColumnGap;
            }

            y += rowHeight;
            if (rowIndex < rows.Count - 1)
                y += RowGap;
        }

        return finalSize;
    }

    private List<List<Cell>> BuildRows(double availableWidth)
    {
        // A width that is infinite, NaN, zero or negative counts as unmeasured: it falls back to
        // max(MinColumnWidth, 280) and forces one column.
        var hasMeasuredWidth = !double.IsInfinity(availableWidth)
                               && !double.IsNaN(availableWidth)
                               && availableWidth > 0;
        var width = hasMeasuredWidth ? availableWidth : Math.Max(MinColumnWidth, 280);

        var columnCount = 1;
        var maxColumns = Math.Max(1, MaxColumns);
        var minWidth = Math.Max(120, MinColumnWidth);
        var gap = Math.Max(0, ColumnGap);

        if (hasMeasuredWidth)
        {
            // Example: width 600, minWidth 280, gap 16, MaxColumns 2 gives 280*2 + 16 = 576 <=
            // 600, so 2 columns, and cellWidth = (600 - 16) / 2 = 292. At width 570 the check
            // fails, so there is 1 column of 570.
            while (columnCount < maxColumns && minWidth * (columnCount + 1) + gap * columnCount <= width)
                columnCount++;
        }

        var cellWidth = columnCount <= 1
            ? width
            : Math.Max(0, (width - gap * (columnCount - 1)) / columnCount);

        var rows = new List<List<Cell>>();
        var currentRow = new List<Cell>();

        // Collapsed children get no cell, so they are neither measured nor arranged and take no
        // column slot.
        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed)
                continue;

            // Any children already in a partly filled row are flushed first, so they stay in a
            // short row above the full-width child.
            if (GetFullWidth(child))
            {
                if (currentRow.Count > 0)
                {
                    rows.Add(currentRow);
                    currentRow = new List<Cell>();
                }

                rows.Add([new Cell(child, width)]);
                continue;
            }

            currentRow.Add(new Cell(child, cellWidth));
            if (currentRow.Count < columnCount)
                continue;

            rows.Add(currentRow);
            currentRow = new List<Cell>();
        }

        // A trailing partial row keeps the normal cellWidth, leaving empty space to its right.
        if (currentRow.Count > 0)
            rows.Add(currentRow);

        return rows;
    }

    /// <summary>
    /// Adds up cell widths plus the raw ColumnGap between cells in each row and returns the largest
    /// total. Only MeasureOverride calls this, and only when the width is unbounded.
    /// </summary>
    private double RowsWidth(List<List<Cell>> rows)
    {
        var max = 0d;
        foreach (var row in rows)
        {
            var w = 0d;
            for (var i = 0; i < row.Count; i++)
            {
                w += row[i].Width;
                if (i < row.Count - 1)
                    w += ColumnGap;
            }

            max = Math.Max(max, w);
        }

        return max;
    }

    /// <summary>
    /// Pairs a child with the width it is measured and arranged at.
    /// </summary>
    private readonly record struct Cell(UIElement Child, double Width);
}
