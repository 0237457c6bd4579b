/*
 * Builds and shows a modal passenger list for a cabin: a summary line counting passengers per
 * class, a crew table, and a seat-by-seat passenger table whose last column turns each trait into
 * a short note. The panel is filled into a dialog shell, and the call blocks until the dialog
 * closes.
 */
using System.Windows;
using System.Windows.Controls;
using TorviRa.Core.Cabin;
namespace TorviRa;
public static class ManifestWindow
{
    public static void Show(Window owner, CabinPeople people)
    {
        var w = Dialog.Shell(owner, "Passenger list", 520);
        // Caps the height at 640 while keeping any lower limit the shell already set.
        w.MaxHeight = System.Math.Min(w.MaxHeight, 640);
        var panel = new StackPanel { Margin = new Thickness(24, 22, 24, 16) };
        panel.Children.Add(Ui.SubTitle("Passenger list"));
        // Follows the layout's class order and drops empty classes, so 3 in Business and 0 in
        // First gives "3 Business".
        var classes = string.Join(", ", people.Layout.Classes.Select(c => new { c, n = people.Passengers.Count(p => p.Class == c.Name) })
            .Where(x => x.n > 0).Select(x => $"{x.n} {x.c.Name}"));
        panel.Children.Add(Ui.Text($"{people.Passengers.Count} passengers: {classes}.", true, false));
        var crew = Ui.Text("Crew", false, true);
        crew.Margin = new Thickness(0, 12, 0, 4);
        panel.Children.Add(crew);
        panel.Children.Add(Ui.Table(new[] { "Name", "Role" }, people.Crew.Select(c => (object[])[c.Name, c.Role]), new double[] { 3, 2 }));
        var psg = Ui.Text("Passengers", false, true);
        psg.Margin = new Thickness(0, 12, 0, 4);
        panel.Children.Add(psg);
        panel.Children.Add(Ui.Table(new[] { "Seat", "Name", "Class", "" }, people.Passengers.Select(p => (object[])[p.Seat, p.Name, p.Class, Note(p.Trait)]),
            new double[] { 1, 3, 2, 2 }));
        panel.Children.Add(Ui.Text("Everyone on this list is made up for the flight."));
        // IsCancel lets Escape close the dialog too.
        var close = Ui.Button("Close", w.Close, "Ghost"); close.IsCancel = true;
        close.Margin = new Thickness(0, 14, 0, 0);
        panel.Children.Add(Ui.Row(close));
        Dialog.Fill(w, panel);
        w.ShowDialog();
    }
    /// <summary>
    /// Any trait without a case here maps to an empty string, so its table cell stays blank.
    /// </summary>
    private static string Note(Trait t) => t switch
    {
        Trait.Nervous => "Nervous flyer",
        Trait.Family => "Family",
        Trait.Business => "On business",
        Trait.Connection => "Connecting",
        Trait.FrequentFlyer => "Frequent flyer",
        _ => ""
    };
}
