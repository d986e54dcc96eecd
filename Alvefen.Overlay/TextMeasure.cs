using System.Windows.Controls;
using System.Windows.Media;

namespace Alvefen.Overlay;

// The text and font settings MainWindow.MeasureWidth measures a title with.
internal struct TextMeasureState
{
    public TextBlock title;
}

internal struct TextMeasureOptions
{
    public Typeface typeface;
    public TextFormattingMode mode;
    public double pixelsPerDip;
}
