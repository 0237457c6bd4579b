using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static TorviRa.Ui;

namespace TorviRa;

/// <summary>
/// The little titled windows the tracker asks and tells with. The same chrome as the rest of the
/// tracker, so none of them reads as a prompt from another program.
/// </summary>
public static class Dialog
{
    /// <summary>
    /// One of the tracker's own titled windows. Given an owner it opens centred on it and stays
    /// out of the way; everything else calls it with nothing, and gets the taskbar button and the
    /// alt-tab entry that every standalone window is supposed to have.
    /// </summary>
    public static Window Shell(Window owner, string title, double width = 460)
    {
        // WPF requires WindowStyle.None when AllowsTransparency is true, and the rounded card
        // needs the transparent background.
        var window = new Window
        {
            Title = title,
            Width = width,
            MaxHeight = SystemParameters.WorkArea.Height - 40,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            ShowInTaskbar = owner is null,
            Style = (Style)System.Windows.Application.Current.FindResource("AppWindow"),
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Owner = owner,
            Background = System.Windows.Media.Brushes.Transparent
        };
        // Any press on bare panel drags the borderless window, since it has no title bar to drag
        // by.
        window.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed && !OnControl(e.OriginalSource as System.Windows.DependencyObject))
                window.DragMove();
        };
        return window;
    }

    /// <summary>
    /// Whether a click landed on something the pilot presses rather than the panel itself. Only things
    /// that take presses stand for themselves, and so does anything with a hand cursor, so a link button
    /// never needs the list updated. Walking the tree rather than trusting OriginalSource matters, as that
    /// is the element under the pointer and text under a button would otherwise drag it.
    /// </summary>
    private static bool OnControl(System.Windows.DependencyObject? at)
    {
        while (at is not null)
        {
            if (at is System.Windows.Controls.Primitives.ButtonBase or System.Windows.Controls.Primitives.TextBoxBase
                or System.Windows.Controls.PasswordBox or System.Windows.Controls.ComboBox
                or System.Windows.Controls.ComboBoxItem or System.Windows.Controls.ListBoxItem
                or System.Windows.Controls.Primitives.ScrollBar or System.Windows.Controls.Slider
                or System.Windows.Controls.Primitives.Thumb or System.Windows.Documents.Hyperlink
                or System.Windows.Interop.HwndHost
                || (at is System.Windows.FrameworkElement element && element.Cursor == System.Windows.Input.Cursors.Hand))
                return true;
            // Content elements such as Hyperlink are not Visuals, so they are walked by logical
            // parent; a Visual without a visual parent falls back to its logical parent too.
            at = at is System.Windows.Media.Visual || at is System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(at) ?? System.Windows.LogicalTreeHelper.GetParent(at)
                : System.Windows.LogicalTreeHelper.GetParent(at);
        }
        // Reaching the root without a match means the press was on the panel.
        return false;
    }

    /// <summary>Pours content into a window made by Shell, inside its usual card border, edged in the
    /// accent colour, or the warning colour when the news is bad.</summary>
    public static void Fill(Window window, UIElement content, bool warning = false)
    {
        var card = new Border
        {
            Background = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("CardSolid"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = content }
        };
        // A resource reference, unlike a copied brush, follows later changes to the "Down" or
        // "Accent" resource.
        card.SetResourceReference(Border.BorderBrushProperty, warning ? "Down" : "Accent");
        window.Content = card;
    }

    public static bool Confirm(Window owner, string title, string message, string yes, string no, bool destructive = false)
    {
        // Stays false for every way of closing except the confirm button, including Escape and the
        // cancel button.
        bool confirmed = false;
        Window window = Shell(owner, title);
        Button dangerous = Ui.Button(yes, () => { confirmed = true; window.Close(); }, "Pill");
        if (destructive) dangerous.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Down");
        // Cancel is the default, and that is not a guess: a dialog that defaults to the destructive
        // button is the one people learn to dismiss with Enter, which is worse than a wrong click.
        Button back = Ui.Button(no, window.Close, "Ghost");
        // Escape presses this button as well.
        back.IsCancel = true;
        Fill(window, Body(title, message, dangerous, back), destructive);
        // Focused once loaded, so Enter presses cancel rather than the confirm button.
        window.Loaded += (_, _) => back.Focus();
        window.ShowDialog();
        return confirmed;
    }

    public static void Tell(Window owner, string title, string message, bool warning = false)
    {
        Window window = Shell(owner, title);
        Button ok = Ui.Button("OK", window.Close, "Pill");
        // The only button is both cancel and default, so either Escape or Enter closes the dialog.
        ok.IsCancel = true;
        ok.IsDefault = true;
        Fill(window, Body(title, message, ok), warning);
        window.Loaded += (_, _) => ok.Focus();
        window.ShowDialog();
    }

    private static StackPanel Body(string title, string message, params Button[] buttons)
    {
        var body = new StackPanel { Margin = new Thickness(24, 22, 24, 16) };
        body.Children.Add(SubTitle(title));
        TextBlock text = Text(message);
        text.Margin = new Thickness(0, 0, 0, 18);
        body.Children.Add(text);
        body.Children.Add(Row(buttons));
        return body;
    }
}
