/*
 * Maps text categories to an icon geometry from application resources and to solid or faded
 * brushes built from each category's hex color.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CalviNix.Core;

namespace CalviNix.App;

public static class CategoryIcons
{
    public static Geometry For(TextCategory c)
    {
        var key = c switch
        {
            TextCategory.Docs => "CatDocs",
            TextCategory.Messages => "CatMessages",
            TextCategory.Tasks => "CatTasks",
            TextCategory.Emails => "CatEmails",
            TextCategory.Ideas => "CatIdeas",
            TextCategory.Code => "CatCode",
            TextCategory.Notes => "CatNotes",
            _ => "CatOther",
        };
        // Unmatched categories use CatOther, and a missing or non-geometry resource also falls
        // back to CatOther.
        if (Application.Current?.TryFindResource(key, out var r) == true && r is Geometry g) return g;
        return (Geometry)Application.Current!.FindResource("CatOther")!;
    }

    public static IBrush Brush(TextCategory c) => BrushFromHex.Of(TextCategoryInfo.ColorHex(c));
    /// <summary>
    /// Same color at 0.18 opacity, for a faint background tint.
    /// </summary>
    public static IBrush Bg(TextCategory c) => new SolidColorBrush(Color.Parse(TextCategoryInfo.ColorHex(c)), 0.18);
}
