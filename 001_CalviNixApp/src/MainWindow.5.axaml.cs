/*
 * Builds, in code, the item template that draws each PlanItem in PlansList as a clickable card.
 * Each card is a Button wrapping a rounded Border around a three-column Grid: a status ring on the
 * left, then the title, discount pill and price strip, then the weekly price and an optional badge
 * on the right. Nearly every text, brush and visibility is bound by property name to the item
 * rather than copied from it, so the card follows later changes to the PlanItem. Every card's
 * click goes to OnSelectPlan, and the plan's Id rides along in the button's Tag.
 */
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using CalviNix.Platform.Windows;
using static CalviNix.Platform.Windows.Win32;

namespace CalviNix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Creates the template and stores it on PlansList.ItemTemplate, which is its only effect;
    /// calling it again replaces the template with a fresh one.
    /// </summary>
    private void BuildPlanTemplate()
    {
        // Runs once for each card Avalonia builds. The item argument is never read: all values
        // come from bindings against the card's data context, so a reused card shows whichever
        // plan it is given.
        var factory = new FuncDataTemplate<PlanItem>((item, _) =>
        {
            // Tag is bound to the plan's Id so the shared click handler can tell which card was
            // pressed. Zero padding lets the inner border fill the whole button, and the 6-pixel
            // bottom margin spaces cards in the list.
            var button = new Button
            {
                Classes = { "histrow" },
                [!Button.TagProperty] = new Avalonia.Data.Binding(nameof(PlanItem.Id)),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 0, 6)
            };
            // Each new card subscribes the same handler, so any card click reaches OnSelectPlan.
            button.Click += OnSelectPlan;

            // Background and outline brushes are read from the item, so the selected look is
            // chosen by PlanItem and not by this template.
            var border = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(11, 8, 11, 8),
                [!Border.BackgroundProperty] = new Avalonia.Data.Binding(nameof(PlanItem.SelectedCardBrush)),
                [!Border.BorderBrushProperty] = new Avalonia.Data.Binding(nameof(PlanItem.SelectedBorderBrush)),
                BorderThickness = new Thickness(1)
            };
            // Auto, Star, Auto: the outer columns size to their content and the middle column
            // takes the remaining width.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions { new ColumnDefinition(0, GridUnitType.Auto), new ColumnDefinition(1, GridUnitType.Star), new ColumnDefinition(0, GridUnitType.Auto) }
            };
            // A 16 by 16 box with corner radius 8, which is half its width, draws as a circle.
            var statusStack = new Border
            {
                Width = 16,
                Height = 16,
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 2, 10, 0),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                BorderThickness = new Thickness(1.6)
            };
            Grid.SetColumn(statusStack, 0);
            statusStack.Bind(Border.BorderBrushProperty, new Avalonia.Data.Binding(nameof(PlanItem.CheckBrush)));
            // The ring always shows in the bound brush. The filled dot appears only while Selected
            // is true.
            statusStack.Child = new Avalonia.Controls.Shapes.Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFFFB800),
                [!Avalonia.Visual.IsVisibleProperty] = new Avalonia.Data.Binding(nameof(PlanItem.Selected))
            };
            grid.Children.Add(statusStack);
            var leftStack = new StackPanel
            {
                Spacing = 3,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            Grid.SetColumn(leftStack, 1);
            var topRow = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 8
            };
            topRow.Children.Add(new TextBlock
            {
                FontSize = 13,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Foreground = Avalonia.Media.Brushes.White,
                [!TextBlock.TextProperty] = new Avalonia.Data.Binding(nameof(PlanItem.Title))
            });
            // Hidden when Discount is null or empty, so no empty pill is drawn. Alpha 0x2E is
            // about 18% (46/255) of the same green the label uses at full opacity.
            topRow.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 1, 6, 1),
                Background = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0x2E34C759),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                [!Avalonia.Visual.IsVisibleProperty] = new Avalonia.Data.Binding(nameof(PlanItem.Discount)) { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty },
                Child = new TextBlock
                {
                    FontSize = 10,
                    FontWeight = Avalonia.Media.FontWeight.Bold,
                    Foreground = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFF34C759),
                    [!TextBlock.TextProperty] = new Avalonia.Data.Binding(nameof(PlanItem.Discount))
                }
            });
            leftStack.Children.Add(topRow);
            // Holds the struck-through old price, which is hidden when CrossedOut is null or
            // empty, followed by the current price.
            var secondaryStrip = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 6
            };
            secondaryStrip.Children.Add(new TextBlock
            {
                FontSize = 11,
                Foreground = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFF736C82u),
                TextDecorations = Avalonia.Media.TextDecorations.Strikethrough,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                [!TextBlock.TextProperty] = new Avalonia.Data.Binding(nameof(PlanItem.CrossedOut)),
                [!Avalonia.Visual.IsVisibleProperty] = new Avalonia.Data.Binding(nameof(PlanItem.CrossedOut)) { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty }
            });
            // The price is bound one way only, so the text block never writes back into PlanItem.
            // Its colour comes from PriceBrush on the item.
            secondaryStrip.Children.Add(new TextBlock
            {
                FontSize = 13,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                [!TextBlock.TextProperty] = new Avalonia.Data.Binding(nameof(PlanItem.Price)) { Mode = BindingMode.OneWay },
                [!TextBlock.ForegroundProperty] = new Avalonia.Data.Binding(nameof(PlanItem.PriceBrush)),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            });
            leftStack.Children.Add(secondaryStrip);
            grid.Children.Add(leftStack);
            var rightStack = new StackPanel
            {
                Spacing = 3,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            Grid.SetColumn(rightStack, 2);
            // The weekly price sits right-aligned above the badge in the Auto-width right column.
            rightStack.Children.Add(new TextBlock
            {
                FontSize = 12,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                Foreground = Avalonia.Media.Brushes.White,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                [!TextBlock.TextProperty] = new Avalonia.Data.Binding(nameof(PlanItem.PerWeek))
            });
            // FindResource runs each time a card is built. If it finds no IBrush under that key,
            // the cast gives null and the pill has no background. The pill shows only while Badge
            // has text.
            rightStack.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(7, 2, 7, 2),
                Background = this.FindResource("BrandGradient") as Avalonia.Media.IBrush,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                [!Avalonia.Visual.IsVisibleProperty] = new Avalonia.Data.Binding(nameof(PlanItem.Badge)) { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty },
                Child = new TextBlock
                {
                    FontSize = 9,
                    FontWeight = Avalonia.Media.FontWeight.Bold,
                    Foreground = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFF1A1206),
                    [!TextBlock.TextProperty] = new Avalonia.Data.Binding(nameof(PlanItem.Badge))
                }
            });
            grid.Children.Add(rightStack);
            // Nesting is grid inside border inside button, and the button is returned as the
            // card's root control.
            border.Child = grid;
            button.Content = border;
            return button;
        });

        // Lists already showing items rebuild their cards with this template once it is assigned.
        PlansList.ItemTemplate = factory;
    }
}
