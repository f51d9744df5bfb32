/*
 * Builds a stat card and its container in code rather than markup. The card is a rounded border
 * holding an accent-tinted icon tile beside a column of title, large value and optional hint text.
 * Its content comes from bindings resolved against the data context it inherits, and its
 * background and border brushes come from the BrandSurfaceBrush and BrandBorderBrush resources.
 * BuildStatPanel returns a four-column uniform grid for laying cards out.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace CalviNix.App;

public partial class MainWindow : Window
{
    private static class StatCardTemplates
    {
        public static Control BuildStatCard()
        {
            // The 12-pixel right margin spaces neighbouring cards apart, and every card gets it,
            // including one in the last column.
            var card = new Border
            {
                BorderThickness = new Thickness(1, 1, 1, 1),
                CornerRadius = new CornerRadius(16, 16, 16, 16),
                Padding = new Thickness(16, 16, 16, 16),
                Margin = new Thickness(0, 0, 12, 0)
            };
            // A resource observable follows lookup up the tree, so the brush resolves once the
            // card is attached under an element that defines the key and updates if that resource
            // changes.
            card.Bind(Border.BackgroundProperty, card.GetResourceObservable("BrandSurfaceBrush"));
            card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("BrandBorderBrush"));

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12
            };
            card.Child = row;

            var iconHost = new Border
            {
                Width = 38,
                Height = 38,
                CornerRadius = new CornerRadius(10, 10, 10, 10),
                VerticalAlignment = VerticalAlignment.Top
            };
            // Sourceless bindings use the card's inherited DataContext, which must expose
            // AccentBg, Icon, AccentColor, Title, Value and Hint (StatCardItem).
            iconHost.Bind(Border.BackgroundProperty, new Binding(nameof(StatCardItem.AccentBg)));
            row.Children.Add(iconHost);

            // Centering an 18-pixel icon in the 38-pixel tile leaves (38 - 18) / 2 = 10 pixels of
            // accent colour on each side.
            var icon = new PathIcon
            {
                Width = 18,
                Height = 18,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            icon.Bind(PathIcon.DataProperty, new Binding(nameof(StatCardItem.Icon)));
            icon.Bind(TemplatedControl.ForegroundProperty, new Binding(nameof(StatCardItem.AccentColor)));
            iconHost.Child = icon;

            var texts = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            row.Children.Add(texts);

            // These text brushes are fixed ARGB values, so unlike the card's brushes they do not
            // follow resource changes.
            var label = new TextBlock
            {
                FontSize = 12,
                Foreground = new ImmutableSolidColorBrush(0xFF9A93A8)
            };
            label.Bind(TextBlock.TextProperty, new Binding(nameof(StatCardItem.Title)));
            texts.Children.Add(label);

            var value = new TextBlock
            {
                FontSize = 28,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF)
            };
            value.Bind(TextBlock.TextProperty, new Binding(nameof(StatCardItem.Value)));
            texts.Children.Add(value);

            var detail = new TextBlock
            {
                FontSize = 11,
                Foreground = new ImmutableSolidColorBrush(0xFF6E6880),
                TextWrapping = TextWrapping.Wrap
            };
            detail.Bind(TextBlock.TextProperty, new Binding(nameof(StatCardItem.Hint)));
            // Collapsed when Hint is null or empty, so the texts panel's 2-pixel spacing is not
            // added for a missing note.
            detail.Bind(Visual.IsVisibleProperty, new Binding(nameof(StatCardItem.Hint)) { Converter = StringConverters.IsNotNullOrEmpty });
            texts.Children.Add(detail);

            return card;
        }

        public static Panel BuildStatPanel()
        {
            // With Rows left unset, the row count grows with the number of children: six cards
            // fill two rows, and the second row holds only two.
            return new UniformGrid
            {
                Columns = 4
            };
        }
    }
}
