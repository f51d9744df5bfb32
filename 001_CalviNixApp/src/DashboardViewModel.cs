using System.Collections.Generic;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;

namespace CalviNix.App;

/// <summary>Stat 카드에 들어갈 단일 항목.</summary>
public sealed record StatCardItem(
    Geometry Icon,
    IBrush AccentColor,
    IBrush AccentBg,
    string Title,
    string Value,
    string Hint,
    IReadOnlyList<double> Spark);

/// <summary>TopWords 칩 항목. Top = 금색 강조.</summary>
public sealed record WordTagItem(
    string Word,
    IBrush Foreground,
    IBrush Background,
    IBrush BorderBrush)
{
    public static WordTagItem Make(string word, bool isTop)
    {
        if (!isTop)
        {
            // Plain chips use white at 0.05 fill and 0.08 border opacity, so only a faint outline
            // sets them apart.
            return new WordTagItem(
                Word: word,
                Foreground: BrushFromHex.Of("#D9D3E2"),
                Background: new SolidColorBrush(Colors.White, 0.05),
                BorderBrush: new SolidColorBrush(Colors.White, 0.08));
        }
        // Top chips tint the fill and border with the same gold as the text, at 0.14 and 0.35
        // opacity. The hex is written three times, so change all three together.
        return new WordTagItem(
            Word: word,
            Foreground: BrushFromHex.Of("#FFB800"),
            Background: new SolidColorBrush(Color.Parse("#FFB800"), 0.14),
            BorderBrush: new SolidColorBrush(Color.Parse("#FFB800"), 0.35));
    }
}

/// <summary>카테고리 분포 슬라이스 (도넛 + 범례).</summary>
public sealed record CategorySliceItem(
    Geometry Icon,
    IBrush Color,
    string Label,
    string PercentLabel,
    double Fraction);

/// <summary>시간대별 활동 (Day Heat) 셀.</summary>
public sealed record HeatCellItem(IBrush Color, string Tooltip);

/// <summary>One history row: category badge, single-line text, time and word count.</summary>
/// <param name="Index">Id of the history entry (the row's Tag).</param>
/// <param name="IconBrush">Badge background behind the category icon.</param>
/// <param name="Title">The text on one line.</param>
/// <param name="Preview">Time of the dictation, HH:mm.</param>
/// <param name="CharCountLabel">Word count label; empty for a failed entry.</param>
/// <param name="FullText">The entry's text as stored.</param>
/// <param name="IsFailed">The entry is not Ok.</param>
public sealed record HistoryItem(
    long Index,
    Geometry IconGeometry,
    IBrush IconForeground,
    IBrush IconBrush,
    string Title,
    string Preview,
    string CharCountLabel,
    string FullText,
    bool IsFailed);

/// <summary>The history rows of one day under its title.</summary>
public sealed record HistoryGroupItem(string Label, IReadOnlyList<HistoryItem> Items);

/// <summary>One plan card on the premium page, with its promo-adjusted prices.</summary>
public sealed record PlanItem(
    string Id,
    string Title,
    string Discount,
    string CrossedOut,
    string Price,
    string PerWeek,
    string Badge,
    bool Selected,
    IBrush SelectedCardBrush,
    IBrush SelectedBorderBrush,
    IBrush CheckBrush,
    IBrush PriceBrush);
