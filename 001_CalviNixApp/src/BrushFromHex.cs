/*
 * Builds a solid-color brush by parsing a hex color string.
 */
using Avalonia.Media;

namespace CalviNix.App;

public static class BrushFromHex
{
    public static IBrush Of(string hex) => new SolidColorBrush(Color.Parse(hex));
}
