/*
 * Builds the main window and a statistics card whose text, icon and accent colours come from
 * bindings to StatCardItem properties. The bindings set no source, so they resolve against
 * whatever DataContext the card inherits. Brand brushes are looked up in resources once, when the
 * card is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Markup.Xaml;

namespace CalviNix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Delegates to the services constructor, passing it the result of AppServices.Create().
    /// </summary>
    public MainWindow() : this(AppServices.Create())
    {
    }

    public MainWindow(AppServices services)
    {
        InitializeComponent();
        // The services are stored before InitializeShell runs, so that call already sees them.
        _svc = services;
        InitializeShell();
    }

    private Control BuildStatCard()
    {
        // The "as IBrush" cast yields null when a resource is missing or is not a brush, which
        // leaves that brush unset.
        var card = new Border
        {
            Background = this.FindResource("BrandSurfaceBrush") as IBrush,
            BorderBrush = this.FindResource("BrandBorderBrush") as IBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(18),
            Margin = new Thickness(0, 0, 14, 0)
        };

        var content = new StackPanel { Spacing = 10 };
        card.Child = content;

        // The "*,Auto" columns let the title take all the leftover width while the 34-pixel badge
        // stays at the right edge.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        content.Children.Add(header);

        var label = new TextBlock
        {
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(0xFF8C849Cu),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(label, 0);
        label.Bind(TextBlock.TextProperty, new Binding(nameof(StatCardItem.Title)));
        header.Children.Add(label);

        var iconBadge = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(9)
        };
        Grid.SetColumn(iconBadge, 1);
        // The badge colour and the icon colour come from two separate properties, AccentBg and
        // AccentColor.
        iconBadge.Bind(Border.BackgroundProperty, new Binding(nameof(StatCardItem.AccentBg)));
        header.Children.Add(iconBadge);

        var icon = new PathIcon
        {
            Width = 15,
            Height = 15,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Bind(PathIcon.DataProperty, new Binding(nameof(StatCardItem.Icon)));
        icon.Bind(PathIcon.ForegroundProperty, new Binding(nameof(StatCardItem.AccentColor)));
        // The icon's fixed 15-pixel size and centring keep it in the middle of the 34-pixel badge.
        iconBadge.Child = icon;

        var value = new TextBlock
        {
            FontSize = 32,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFFu)
        };
        value.Bind(TextBlock.TextProperty, new Binding(nameof(StatCardItem.Value)));
        content.Children.Add(value);

        var detail = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFF6E6880u)
        };
        detail.Bind(TextBlock.TextProperty, new Binding(nameof(StatCardItem.Hint)));
        // A null or empty Hint hides the note instead of leaving a blank line. The text and its
        // visibility both read the same Hint property.
        detail.Bind(Visual.IsVisibleProperty, new Binding(nameof(StatCardItem.Hint)) { Converter = StringConverters.IsNotNullOrEmpty });
        content.Children.Add(detail);

        return card;
    }
}
