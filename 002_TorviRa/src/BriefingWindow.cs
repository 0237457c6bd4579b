/*
 * Opens a non-modal window, owned by the host's window, that shows a plan's text briefing in a
 * read-only monospaced box, with a footer holding an optional PDF button and the plan's
 * attribution.
 */
using System.Windows;
using System.Windows.Controls;
using TorviRa.Core;

namespace TorviRa;

/// <summary>Shows the weather briefing for the booking being flown.</summary>
public static class BriefingWindow
{
    public static void Open(IAppHost host, string title, PlanBriefing plan)
    {
        var window = new Window { Title = title, Owner = host.Owner, Width = 760, Height = 640, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        window.Style = (Style)Application.Current.FindResource("AppWindow");

        var panel = new DockPanel { Margin = new Thickness(16) };

        var footer = new StackPanel();
        // An empty PdfUrl leaves the footer with just the attribution line.
        if (plan.PdfUrl != "")
            footer.Children.Add(Ui.Row(Ui.Button("Open the PDF on SimBrief", () => host.OpenUrl(plan.PdfUrl), "Small")));
        footer.Children.Add(Ui.Text(plan.Attribution, muted: true));
        DockPanel.SetDock(footer, Dock.Bottom);
        // The footer goes in before the text box so the DockPanel, which fills its area with its
        // last child, gives the briefing all the space above the footer.
        panel.Children.Add(footer);

        panel.Children.Add(new TextBox
        {
            Text = plan.Text == "" ? "SimBrief didn't include a text briefing with this plan." : plan.Text,
            IsReadOnly = true,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            AcceptsReturn = true,
        });
        window.Content = panel;
        window.Show();
    }
}
