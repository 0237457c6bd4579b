/*
 * Builds WPF elements whose colours and styles come from the running application's resources:
 * brushes by key, headers, chips, tiles, boxes, fill bars, chat bubbles and a top-down seat map.
 * Each lookup goes through Application.Current, so these helpers need an application whose
 * resources define keys such as Accent, Gold, Inset, Line, Deep and Down, plus the styles Eyebrow,
 * FactLabel and MutedText. Tint derives translucent brushes from those keys for Chip, Bubble and
 * SeatMap. SeatMap reads the cabin's seats and boarding order, paints the seats that are occupied,
 * and reports clicks on them to the caller's callback.
 */
using TorviRa.Core.Cabin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TorviRa;

/// <summary>One place for the things that give the app its shape.</summary>
public static class Look
{
    /// <summary>
    /// FindResource throws when the key is missing, and the cast fails if the resource is not a
    /// Brush.
    /// </summary>
    public static Brush Brush(string key) => (Brush)Application.Current.FindResource(key);
    public static Brush Tint(string key, byte alpha)
    {
        // The resource must be a SolidColorBrush or this cast throws. Only its RGB is kept, and
        // the alpha is replaced, so an alpha of 46 gives about 18% opacity.
        var c = ((SolidColorBrush)Brush(key)).Color;
        var brush = new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
        // Freezing makes the new brush immutable, so it can be shared across elements and threads.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The first column takes the remaining width for the text. The Auto column sizes to the chip,
    /// and it collapses to nothing when there is no chip.
    /// </summary>
    public static Grid Header(string title, string subtitle, string? chip = null, string chipColour = "Accent")
    {
        var bar = new Grid { Margin = new(0, 0, 0, 12) };
        bar.ColumnDefinitions.Add(new());
        bar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        var copy = new StackPanel();
        var heading = Ui.SubTitle(title);
        heading.Margin = new(0, 0, 0, 2);
        copy.Children.Add(heading);
        // An empty subtitle adds no muted line. The subtitle itself must not be null, because
        // Length is read.
        if (subtitle.Length > 0)
            copy.Children.Add(Ui.Text(subtitle, muted: true));
        bar.Children.Add(copy);

        if (chip is not null)
        {
            var tag = Chip(chip, chipColour);
            tag.VerticalAlignment = VerticalAlignment.Top;
            tag.Margin = new(10, 2, 0, 0);
            Grid.SetColumn(tag, 1);
            bar.Children.Add(tag);
        }
        return bar;
    }

    /// <summary>
    /// The chip fills with the colour at alpha 46 and draws its border and text in the full colour.
    /// </summary>
    public static Border Chip(string text, string colour = "Accent") => new()
    {
        Background = Tint(colour, 46),
        BorderBrush = Brush(colour),
        BorderThickness = new(1),
        CornerRadius = new(12),
        Padding = new(10, 3, 10, 3),
        Child = new TextBlock { Text = text, Foreground = Brush(colour), FontWeight = FontWeights.SemiBold, FontSize = 13 }
    };

    public static TextBlock Eyebrow(string text, double top = 12) => new()
    {
        Text = text,
        Style = (Style)Application.Current.FindResource("Eyebrow"),
        Margin = new(0, top, 0, 6)
    };

    /// <summary>Small label/value boxes laid out in an even row.</summary>
    public static UniformGrid Tiles(params UIElement[] tiles)
    {
        // With Rows fixed at 1, UniformGrid sets one column per child, so every tile gets an equal
        // share of the row.
        var row = new UniformGrid { Rows = 1, Margin = new(0, 0, 0, 4) };
        foreach (var t in tiles) row.Children.Add(t);
        return row;
    }

    public static Border Tile(string label, string value, string? colour = null, string? note = null)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = label, Style = (Style)Application.Current.FindResource("FactLabel"), FontSize = 12 });
        // A long value is cut off with an ellipsis instead of widening its tile.
        var v = new TextBlock { Text = value, FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new(0, 1, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        if (colour is not null) v.Foreground = Brush(colour);
        stack.Children.Add(v);
        if (note is not null)
            stack.Children.Add(new TextBlock { Text = note, Style = (Style)Application.Current.FindResource("MutedText"), FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis });

        // The right and bottom margins of 6 leave the gaps between neighbouring tiles in a Tiles
        // row.
        return new Border
        {
            Background = Brush("Inset"), BorderBrush = Brush("Line"), BorderThickness = new(1),
            CornerRadius = new(8), Padding = new(10, 7, 10, 7), Margin = new(0, 0, 6, 6),
            Child = stack
        };
    }

    /// <summary>A standalone inset panel holding arbitrary content.</summary>
    public static Border Box(params UIElement[] items)
    {
        var stack = new StackPanel();
        foreach (var i in items) stack.Children.Add(i);
        return new Border
        {
            Background = Brush("Inset"), BorderBrush = Brush("Line"), BorderThickness = new(1),
            CornerRadius = new(10), Padding = new(12, 10, 12, 10), Margin = new(0, 0, 0, 6),
            Child = stack
        };
    }

    /// <summary>A horizontal fill bar - 0..1 fraction shown as a share of a whole.</summary>
    public static Grid Bar(double fraction, string colour = "Accent")
    {
        // Out-of-range input is clamped. For example, 0.25 gives star columns of 0.25 and 0.75, so
        // the fill covers a quarter of the track.
        var f = Math.Clamp(fraction, 0, 1);
        var grid = new Grid { Height = 8, Margin = new(0, 6, 0, 6) };
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(f, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1 - f, GridUnitType.Star) });
        // The track spans both columns as the background. The fill is added after it in column 0,
        // so it draws on top.
        var track = new Border { Background = Brush("Deep"), CornerRadius = new(4) };
        Grid.SetColumnSpan(track, 2);
        grid.Children.Add(track);
        grid.Children.Add(new Border { Background = Brush(colour), CornerRadius = new(4) });
        return grid;
    }

    /// <summary>
    /// Chat line: your own on the right in gold, theirs on the left in
    /// accent. `note` is shown as a muted italic line instead of a bubble.
    /// </summary>
    public static UIElement Bubble(string who, string text, bool mine = false, bool note = false)
    {
        // A note ignores who and mine, and returns only the italic line.
        if (note)
            return new TextBlock
            {
                Text = text, Style = (Style)Application.Current.FindResource("MutedText"),
                FontStyle = FontStyles.Italic, FontSize = 13, TextWrapping = TextWrapping.Wrap,
                Margin = new(4, 2, 4, 8)
            };

        // The MaxWidth of 330 makes long messages wrap inside the bubble.
        var outer = new StackPanel
        {
            HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            MaxWidth = 330, Margin = new(0, 0, 0, 8)
        };
        outer.Children.Add(new TextBlock
        {
            Text = who, FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = Brush(mine ? "Gold" : "Accent"),
            HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Margin = new(4, 0, 4, 2)
        });
        outer.Children.Add(new Border
        {
            Background = mine ? Tint("Gold", 34) : Brush("Inset"),
            BorderBrush = mine ? Tint("Gold", 102) : Brush("Line"),
            BorderThickness = new(1),
            CornerRadius = mine ? new(10, 10, 2, 10) : new(10, 10, 10, 2),
            Padding = new(10, 6, 10, 6),
            Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 14 }
        });
        return outer;
    }

    // ==================== seat map ====================

    /// <summary>
    /// The cabin from straight above, boarded seats painted in their class colour,
    /// drawn from the cabin layout.
    /// </summary>
    public static UIElement SeatMap(CabinPeople people, int seated, string highlight, Action<Passenger> picked, double width = 420)
    {
        // A layout with no seats yields an empty Border.
        var sites = CabinPeople.AllSeats(people.Layout);
        if (sites.Count == 0) return new Border();

        // The first seated passengers in boarding order count as boarded. The clamp keeps Take
        // between zero and the passenger count. ToDictionary throws if two of them share a seat
        // code.
        var boarded = people.BoardingOrder().Take(Math.Clamp(seated, 0, people.Passengers.Count))
            .ToDictionary(p => p.Seat);

        // This is the sorted set of seat letters across the cabin, for example "ABCDEF".
        var letters = string.Concat(sites.Select(s => s.Letter).Distinct().OrderBy(c => c));
        // Each number is an index into letters before which an aisle gap is drawn. For example,
        // six letters give {3}, so the gap falls between C and D.
        var aisles = letters.Length switch
        {
            <= 4 => new[] { 2 }, <= 6 => new[] { 3 }, <= 8 => new[] { 2, 6 }, <= 9 => new[] { 3, 6 }, _ => new[] { 3, 7 }
        };

        // The map lies sideways: rows run along x and letters run down y.
        int rows = sites.Max(s => s.Row);
        // The cell size fits every row into the width, within the range 5 to 13. For example, a
        // width of 420 with 30 rows gives 380/30 ≈ 12.67.
        double cell = Math.Clamp((width - 40) / rows, 5, 13);
        double markSize = Math.Max(3, cell - 2);
        double aisle = cell * 0.9;
        // This gives the y offset of a letter: 10, plus index times cell, plus one aisle for each
        // aisle index at or below it. For example, D in ABCDEF with a cell of 12 sits at
        // 10+36+10.8 = 56.8.
        double Column(char letter) => 10 + letters.IndexOf(letter) * cell + aisles.Count(a => letters.IndexOf(letter) >= a) * aisle;
        // The height is the last letter's top plus one cell plus a margin of 10.
        double h = Column(letters[^1]) + cell + 10;

        var canvas = new Canvas { Width = rows * cell + 34, Height = h };
        // The outline is a rectangle with a rounded nose on the left, made by two quadratic curves
        // through (0, h/2). The invariant culture keeps decimal points out of comma-separated
        // coordinates so that Geometry.Parse can read them.
        canvas.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"M 22,0 L {canvas.Width},0 L {canvas.Width},{h} L 22,{h} Q 0,{h} 0,{h / 2} Q 0,0 22,0 Z")),
            Fill = Brush("Deep"), Stroke = Brush("Line"), StrokeThickness = 1
        });

        foreach (var (code, row, letter, klass) in sites)
        {
            var person = boarded.GetValueOrDefault(code);
            // The F and J classes are drawn in gold, and every other class in accent.
            bool premium = klass.Code is "F" or "J";
            // Highlighting applies only to an occupied seat. An empty premium seat shows faint
            // gold, and an empty seat of any other class shows the line colour.
            var colour = code == highlight && person is not null ? Brush("Down")
                : person is null ? (premium ? Tint("Gold", 56) : Brush("Line"))
                : premium ? Brush("Gold") : Brush("Accent");

            var mark = new System.Windows.Shapes.Rectangle
            {
                Width = markSize, Height = markSize, RadiusX = 1.5, RadiusY = 1.5,
                Fill = colour,
                Cursor = person is null ? null : System.Windows.Input.Cursors.Hand
            };
            // Only occupied seats get a tooltip, a hand cursor and a click that passes the
            // passenger to picked.
            if (person is not null)
            {
                mark.ToolTip = $"{code}  {person.Name}  ({person.Class})";
                mark.MouseLeftButtonUp += (_, _) => picked(person);
            }
            // Row 1 starts at x=26, just right of the nose curve.
            Canvas.SetLeft(mark, 26 + (row - 1) * cell);
            Canvas.SetTop(mark, Column(letter));
            canvas.Children.Add(mark);
        }

        // DownOnly lets the map shrink to fit within width but never grow past its natural size.
        return new Viewbox
        {
            Child = canvas, StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Left, MaxWidth = width
        };
    }
}
