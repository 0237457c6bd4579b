using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TorviRa;

public static class Ui
{
    /// <summary>
    /// Resources are looked up at call time, so each helper must run after the application's
    /// resources are loaded; a missing key throws rather than returning null.
    /// </summary>
    static Style Style(string key) => (Style)Application.Current.FindResource(key);
    static Brush Brush(string key) => (Brush)Application.Current.FindResource(key);

    /// <summary>
    /// A line of text. Heading lines are bold and a little larger; small lines are 13 point.
    /// </summary>
    public static TextBlock Text(string text, bool muted = false, bool bold = false,
        bool small = false, bool italic = false, bool heading = false)
    {
        TextBlock line = new()
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Style = muted ? Style("MutedText") : null,
            FontWeight = bold || heading ? FontWeights.SemiBold : FontWeights.Normal,
            FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
            Margin = new Thickness(0, 0, 0, 6)
        };
        // Set only when asked, so other lines keep the size they inherit.
        if (small) line.FontSize = 13;
        if (heading) line.FontSize = 16;
        return line;
    }

    public static TextBlock Title(string text) => new()
    {
        Text = text, Style = Style("Heading"), FontSize = 24,
        Margin = new Thickness(0, 0, 0, 12), TextWrapping = TextWrapping.Wrap
    };

    public static TextBlock SubTitle(string text) => new()
    {
        Text = text, Style = Style("Heading"), FontSize = 18,
        Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap
    };

    public static Button Button(string label, Action onClick, string style = "Small")
    {
        Button b = new()
        {
            Content = label,
            Style = Style(style),
            Margin = new Thickness(0, 0, 8, 8),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The handler ignores sender and arguments, so one action can be shared by several
        // buttons.
        b.Click += (_, _) => onClick();
        return b;
    }

    // A button that looks like a link
    public static Button Link(string label, Action onClick)
    {
        Button b = new()
        {
            Content = label,
            Style = Style("LinkButton"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 8)
        };
        b.Click += (_, _) => onClick();
        return b;
    }

    // A radio chip, for a clearly visible choice between two or three options
    public static RadioButton Chip(string label, string group, bool selected, Action onPick)
    {
        RadioButton b = new()
        {
            Content = label,
            GroupName = group,
            IsChecked = selected,
            Style = Style("Chip"),
            Margin = new Thickness(0, 0, 8, 8)
        };
        // Checked fires only when this chip becomes selected, never when it is cleared, so onPick
        // runs once per switch to it.
        b.Checked += (_, _) => onPick();
        return b;
    }

    public static WrapPanel Row(params UIElement[] items)
    {
        WrapPanel panel = new() { Margin = new Thickness(0, 0, 0, 4) };
        foreach (UIElement c in items)
        {
            panel.Children.Add(c);
        }
        return panel;
    }

    public static (StackPanel panel, TextBox box) Field(string label, string value = "", int max = 16, string hint = null)
    {
        StackPanel panel = new() { Margin = new Thickness(0, 0, 0, 12), MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Left };
        // MaxLength caps typing at max characters, sixteen unless given, but a longer starting
        // value is kept as set.
        TextBox box = new() { Text = value, MaxLength = max, MinWidth = 220 };
        // The box carries its label as its name, so a screen reader announces
        // this field by that name
        AutomationProperties.SetName(box, label);
        panel.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        panel.Children.Add(box);
        if (hint != null)
        {
            panel.Children.Add(new TextBlock { Text = hint, Style = Style("MutedText"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        }
        return (panel, box);
    }

    public static Border Card(params UIElement[] items)
    {
        StackPanel inner = new();
        foreach (UIElement c in items)
        {
            inner.Children.Add(c);
        }
        return new Border { Style = Style("Panel"), Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 14), Child = inner };
    }

    // Two equal columns side by side, with a gap between them
    public static Grid Columns(UIElement left, UIElement right)
    {
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Left needs no SetColumn because a grid child defaults to column zero; the fourteen-pixel
        // middle column is the gap.
        Grid.SetColumn(right, 2);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    // A progress ring around a grade letter, thicker when drawn large
    public static Grid Grade(string letter, double fraction, double size, double fontSize)
    {
        Grid grid = new()
        {
            Width = size,
            Height = size,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Rings over 150 pixels across get an 11-pixel stroke, smaller ones an 8-pixel stroke.
        grid.Children.Add(new GradeRing { Fraction = fraction, Thickness = size > 150 ? 11 : 8 });
        grid.Children.Add(new TextBlock
        {
            Text = letter,
            Style = Style("BigValue"),
            FontSize = fontSize,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        return grid;
    }

    // A large headline number with its unit small beside it, under its label
    public static StackPanel Fact(string label, string value, string unit = null, double size = 26)
    {
        StackPanel number = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
        number.Children.Add(new TextBlock { Text = value, Style = Style("BigValue"), FontSize = size });
        if (unit != null)
        {
            number.Children.Add(new TextBlock { Text = unit, Style = Style("BigUnit") });
        }
        StackPanel card = new();
        card.Children.Add(new TextBlock { Text = label.ToUpperInvariant(), Style = Style("FactLabel") });
        card.Children.Add(number);
        return card;
    }

    // Unlike WrapPanel, this spans its width; a negative width is a fixed size in pixels
    public static Grid Spread(double gap, double[] widths, params UIElement[] items)
    {
        Grid grid = new();
        for (int i = 0; i < items.Length; i++)
        {
            // With no widths every column takes an equal star share; otherwise widths must hold at
            // least one entry per item. A width of -120 gives a fixed 120-pixel column, and 2
            // gives twice the share of 1.
            double w = widths == null ? 1 : widths[i];
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = w < 0 ? new GridLength(-w) : new GridLength(w, GridUnitType.Star)
            });
            // Only items before the last get the gap as a right margin, so the row ends flush with
            // the grid's edge; other margins are kept.
            if (items[i] is FrameworkElement e && i < items.Length - 1)
            {
                Thickness t = e.Margin;
                e.Margin = new Thickness(t.Left, t.Top, gap, t.Bottom);
            }
            Grid.SetColumn(items[i], i);
            grid.Children.Add(items[i]);
        }
        return grid;
    }

    // A horizontal meter: an inset track with a gold share of it filled
    public static Grid Meter(double fraction)
    {
        // Clamping keeps both star widths from going negative, which GridLength rejects; for 0.3
        // the columns are 0.3* and 0.7*.
        double f = Math.Clamp(fraction, 0, 1);
        Grid grid = new()
        {
            Height = 8,
            Margin = new Thickness(0, 2, 0, 10)
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(f, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - f, GridUnitType.Star) });
        Border track = new()
        {
            Background = Brush("Inset"),
            CornerRadius = new CornerRadius(4)
        };
        // The track spans both columns under the fill, which is added later so it draws on top and
        // sits in column zero only.
        Grid.SetColumnSpan(track, 2);
        grid.Children.Add(track);
        grid.Children.Add(new Border
        {
            Background = Brush("GoldSweep"),
            CornerRadius = new CornerRadius(4)
        });
        return grid;
    }

    // A table on a Grid so the columns line up; the rows share its column
    // definitions, which two WrapPanels could never do. A cell may be a UIElement
    // when it needs its own look, such as a badge, and anything else is shown as text.
    public static Grid Table(string[] headers, IEnumerable<object[]> rows, params double[] widths)
    {
        Grid grid = new();
        for (int c = 0; c < headers.Length; c++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                // With no widths given, params passes an empty array and every column shares alike.
                Width = new GridLength(widths is { Length: > 0 } ? widths[c] : 1, GridUnitType.Star)
            });
        }

        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int c = 0; c < headers.Length; c++)
        {
            TextBlock head = new()
            {
                Text = headers[c].ToUpperInvariant(),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Style = Style("MutedText"),
                Margin = new Thickness(8, 0, 8, 6)
            };
            Grid.SetColumn(head, c);
            grid.Children.Add(head);
        }

        // Row zero holds the headers, so data rows start at one.
        int r = 1;
        foreach (object[] row in rows)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Each row sits on an inset band, so its cells read as one line
            Border band = new()
            {
                Background = Brush("Inset"),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 2, 0, 2)
            };
            Grid.SetRow(band, r);
            // The band is added before the row's cells so it draws behind them.
            Grid.SetColumnSpan(band, headers.Length);
            grid.Children.Add(band);

            // Extra cells beyond the headers are dropped, and a short row leaves its last columns
            // empty.
            for (int c = 0; c < headers.Length && c < row.Length; c++)
            {
                UIElement cell = row[c] as UIElement ?? new TextBlock
                {
                    Text = row[c]?.ToString() ?? "",
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                };
                if (cell is FrameworkElement fe)
                {
                    // Every cell, including a passed-in element, has its margin and vertical
                    // alignment overwritten here.
                    fe.Margin = new Thickness(8, 8, 8, 8);
                    fe.VerticalAlignment = VerticalAlignment.Center;
                }
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }
            r++;
        }
        return grid;
    }

    /// <summary>
    /// The picked item's index, or the first item's when nothing is picked, so a time built from
    /// it is never -1.
    /// </summary>
    public static int ComboIndex(ComboBox box) => Math.Max(0, box.SelectedIndex);

    /// <summary>A whole number as typed, such as "35000" or "35,000"; null when it isn't one.</summary>
    public static int? Number(string text) =>
        int.TryParse(text.Trim(), NumberStyles.Integer | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out int n)
            ? n : null;

    /// <summary>
    /// A month of days to pick a flight's date from, in Monday-first weeks. ‹ and › ask for the
    /// month before or after through <paramref name="shift"/>, as far as the months of
    /// <paramref name="first"/> and <paramref name="last"/>; days outside them show but can't be
    /// picked.
    /// </summary>
    public static UIElement FlightDatePicker(DateTime month, DateTime first, DateTime last, DateTime selected,
        Action<DateTime> pick, Action<int> shift)
    {
        StackPanel calendar = new();
        Button previous = Button("‹", () => shift(-1), "SmallGhost");
        previous.Margin = new Thickness(0);
        previous.IsEnabled = month > new DateTime(first.Year, first.Month, 1);
        AutomationProperties.SetName(previous, "Previous month");
        Button next = Button("›", () => shift(1), "SmallGhost");
        next.Margin = new Thickness(0);
        next.IsEnabled = month < new DateTime(last.Year, last.Month, 1);
        AutomationProperties.SetName(next, "Next month");
        TextBlock title = Text(month.ToString("MMMM yyyy", CultureInfo.InvariantCulture), false, true);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.VerticalAlignment = VerticalAlignment.Center;
        calendar.Children.Add(Spread(0, [-44, 1, -44], previous, title, next));

        UniformGrid days = new() { Columns = 7, Width = 322, Margin = new Thickness(0, 8, 0, 0) };
        foreach (string name in new[] { "Mo", "Tu", "We", "Th", "Fr", "Sa", "Su" })
        {
            TextBlock heading = Text(name, true, false);
            heading.HorizontalAlignment = HorizontalAlignment.Center;
            heading.FontSize = 12;
            days.Children.Add(heading);
        }
        // Blank cells put the first of the month under its own weekday.
        for (int blank = ((int)month.DayOfWeek + 6) % 7; blank > 0; blank--)
        {
            days.Children.Add(new Border());
        }
        for (DateTime day = month; day.Month == month.Month; day = day.AddDays(1))
        {
            // Copied so each button picks its own day rather than the loop's last.
            DateTime chosen = day;
            Button button = Button(day.Day.ToString(CultureInfo.InvariantCulture), () => pick(chosen),
                day == selected.Date ? "Small" : "SmallGhost");
            button.Margin = new Thickness(2);
            button.Padding = new Thickness(0);
            button.Height = 34;
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.IsEnabled = day >= first.Date && day <= last.Date;
            AutomationProperties.SetName(button, day.ToString("d MMMM yyyy", CultureInfo.InvariantCulture));
            days.Children.Add(button);
        }
        calendar.Children.Add(days);
        return calendar;
    }

    // A time in minutes as hours then minutes, never 300 minutes
    public static string Time(int minutes)
    {
        // For 135 minutes this gives "2h 15m"; minutes always show two digits, as in "1h 05m".
        return $"{minutes / 60}h {minutes % 60:00}m";
    }
}
