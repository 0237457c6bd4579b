/*
 * Builds the WPF elements for a pilot's ratings page, the stream overlay page, and the logbook and
 * free-flight cards, each as a stack of cards made with the Ui helpers. RatingsAsync awaits the
 * pilot record for the given id and then the airline overview, and adds cards in a fixed order.
 * The order is overall rating, rank and progress, progression choices, milestones, type ratings,
 * next ratings, check rides, and finally the table of all ranks. Optional sections are skipped
 * when their data is null or empty. LogbookCard, FreeLogbookCard and RatingLine only format a
 * PilotRecord or PilotRating that is passed in, so they make no calls to the API.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Ink;
using System.Windows.Threading;
using TorviRa;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using TorviRa.Core;
using NAudio.Wave;
using Velopack;

namespace TorviRa
{
    // ============================================================== PAGES ==

    public sealed partial class Pages(IAppHost host)
    {
        /// <summary>
        /// Shared by every page method: Api supplies the data, Me the signed-in member, Show
        /// switches pages in the app, and OpenSite opens a site path.
        /// </summary>
        private IAppHost _host = host;

        //  RATINGS: your overall rating and how it is worked out; your rank
        //  and progress to the next one; your milestones; your type ratings
        //  (code, type, group); then ratings still to come (next ratings)
        //  and your check-ride results.
        public async Task<UIElement> RatingsAsync(int id)
        {
            // The two requests run one after the other. The overview is used only for the rank
            // table at the bottom of the page.
            PilotRecord p = await _host.Api.PilotAsync(id);
            Overview o = await _host.Api.OverviewAsync();
            var page = new StackPanel();
            page.Children.Add(Ui.Title("Ratings"));
            var r = p.Rating;
            // With no rating, the whole overall-rating card is left out rather than shown empty.
            if (r is not null)
            {
                var parts = new List<UIElement>();
                var score = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
                // Score is a percentage and Ui.Grade receives it as a fraction, so a score of 87
                // is passed as 0.87. The 104 and 38 here are larger than the 80 and 28 used for
                // each breakdown chip.
                score.Children.Add(Ui.Grade(r.Letter, r.Score / 100d, 104, 38));
                var overall = Ui.Text("Overall", bold: true);
                overall.HorizontalAlignment = HorizontalAlignment.Center;
                overall.Margin = new Thickness(0, 8, 0, 0);
                score.Children.Add(overall);
                parts.Add(score);
                // A null breakdown is treated as an empty list, so the card then holds only the
                // overall chip.
                foreach (var part in p.Breakdown ?? new List<RatingPart>())
                {
                    var chips = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
                    chips.Children.Add(Ui.Grade(part.Letter, part.Score / 100d, 80, 28));
                    var label = Ui.Text(part.Label);
                    label.HorizontalAlignment = HorizontalAlignment.Center;
                    label.TextAlignment = TextAlignment.Center;
                    label.Margin = new Thickness(0, 8, 0, 0);
                    chips.Children.Add(label);
                    // "flight" is used only when Flights is exactly 1. N0 adds group separators in
                    // the current culture, so 1234 shows as "1,234 flights" in English.
                    var basis = Ui.Text($"{part.Score}%, {part.Flights:N0} {(part.Flights == 1 ? "flight" : "flights")}", muted: true);
                    basis.FontSize = 12;
                    basis.HorizontalAlignment = HorizontalAlignment.Center;
                    chips.Children.Add(basis);
                    parts.Add(chips);
                }
                var formula = Ui.Text("Each flight's grade is an equal share of airmanship (your landing, and any overspeed or stall), airline procedures, punctuality against your booked times and passenger satisfaction, which check rides and ferry flights leave out as they have no passengers. Your overall rating is the average of them all. Only you and airline staff can see these parts.", muted: true);
                formula.Margin = new Thickness(0, 12, 0, 0);
                page.Children.Add(Ui.Card(Ui.SubTitle("Your overall rating"), Ui.Spread(10, null, parts.ToArray()), formula));
            }
            // The rank card is always added. The collection expression places the subtitle first
            // and spreads every element returned by Progress after it.
            page.Children.Add(Ui.Card(
                [Ui.SubTitle("Your rank: " + p.Rank),
                .. Progress(p)]));
            // This card needs a signed-in member with a non-null Progression, and choices that are
            // neither null nor empty. Otherwise nothing is added.
            if (_host.Me?.Progression is { } prog)
            {
                var choices = ProgressChoices(prog, p.Hours, false);
                if (choices is not null && choices.Count > 0)
                    page.Children.Add(Ui.Card([.. choices]));
            }
            if (p.Milestones is { Count: > 0 } milestones)
            {
                // Only the earned count is used, for the "x of y" heading. Every milestone still
                // gets a tile below.
                var earnedMilestones = milestones.Where(m => m.Earned is not null).ToList();
                var trophies = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
                foreach (var m in milestones)
                {
                    var got = m.Earned is not null;
                    // Earned tiles use the "Deep" brush at full opacity and unearned ones use
                    // "Inset" at 0.7. FindResource throws if either key is missing from the
                    // application resources.
                    var tile = new Border
                    {
                        CornerRadius = new CornerRadius(9),
                        Padding = new Thickness(12, 8, 12, 8),
                        Margin = new Thickness(0, 0, 8, 8),
                        Width = 190,
                        Background = (Brush)Application.Current.FindResource(got ? "Deep" : "Inset"),
                        Opacity = got ? 1 : 0.7,
                        ToolTip = m.Text
                    };
                    tile.Child = new StackPanel
                    {
                        Children =
                        {
                            Ui.Text(m.Title, bold: got),
                            Ui.Text(m.Earned ?? "Not yet", muted: true)
                        }
                    };
                    // The automation name gathers the title, the earned state and the tooltip text
                    // into one string, so assistive tools get what sighted users see and hover
                    // over.
                    AutomationProperties.SetName(tile, $"{m.Title}: {(m.Earned is not null ? "reached " + m.Earned : "not reached yet")}. {m.Text}");
                    trophies.Children.Add(tile);
                }
                page.Children.Add(Ui.Card(
                    Ui.SubTitle($"Milestones: {earnedMilestones.Count} of {milestones.Count}"),
                    Ui.Text("Only you and airline staff can see these. Hover over one to see what it's for.", muted: true),
                    trophies));
            }
            // A null Rated list becomes empty, which shows the "None yet" message instead of a
            // table.
            var rated = p.Rated ?? [];
            page.Children.Add(Ui.Card(
                Ui.SubTitle("Your type ratings"),
                rated.Count == 0
                    ? Ui.Text("None yet. Your first flight in any type is its check ride.", muted: true)
                    : Ui.Table(["Code", "Type", "Group"], rated.Select(t => new object[] { t.Code, t.Name, t.Group }), [1.0, 4.0, 1.0])));
            // Every training entry except state "rated" is listed. "check" gets a Dispatch button
            // and "course" an Open course button. Any other state gets the rank-group text and an
            // empty last cell.
            var pending = (p.Training ?? []).Where(t => t.State != "rated").ToList();
            if (pending.Count > 0)
                page.Children.Add(Ui.Card(
                    Ui.SubTitle("Next ratings"),
                    Ui.Table(["Code", "Type", "What's next", ""], pending.Select(t => new object[] {
                    t.Code,
                    t.Name,
                    t.State switch {
                        "check" => $"Ready for its check ride. {t.Limits}",
                        "course" => $"Pass the course first: {t.Course}",
                        _ => $"Your rank needs to reach Group {t.Group}." },
                    t.State == "check"
                        ? Ui.Button("Dispatch", () => _host.Show("dispatch"), "SmallGhost")
                        : t.State == "course"
                            ? Ui.Button("Open course", () => _host.OpenSite(t.CoursePath), "SmallGhost")
                            : ""
                }), [1.0, 2.5, 4.0, 1.3])));
            // FlownOn is parsed with the invariant culture and shown like "5 Mar" plus the year.
            // The Result column checks Result before Status: "passed", then "failed" with all
            // failures joined by spaces, then a "rejected" status with the staff reply, and
            // anything else reads "With staff".
            var rides = p.CheckRides ?? [];
            if (rides.Count > 0)
                page.Children.Add(Ui.Card(
                    Ui.SubTitle("Your check rides"),
                    Ui.Table(["Date", "Type", "Landing", "Result"], rides.Select(c => new object[] {
                    DateTime.Parse(c.FlownOn, CultureInfo.InvariantCulture).ToString("d MMM yyyy"),
                    c.Type,
                    (c.LandingFpm is int fpm ? $"{fpm} fpm" : ""),
                    (c.Result == "passed" ? "Passed"
                        : c.Result == "failed" ? "Not passed. " + string.Join(" ", c.Failures ?? [])
                        : c.Status == "rejected" ? "Flight not accepted. " + c.Reply
                        : "With staff")
                }), [1.6, 1.0, 1.0, 5.0])));
            // Ranks come from the overview, not the pilot record. The pilot's own rank is found by
            // an exact name match and marked "(you)", and a rank with no unlocks reads "Nothing
            // new".
            page.Children.Add(Ui.Card(
                Ui.SubTitle("All ranks"),
                Ui.Table(["Rank", "Hours", "Unlocks"], o.Ranks.Select(r => new object[] {
                    (r.Name == p.Rank ? r.Name + " (you)" : r.Name),
                    r.MinHours.ToString("N0"),
                    (r.Unlocks.Count == 0 ? "Nothing new" : string.Join(", ", r.Unlocks)) }))));
            return page;
        }

        //  OVERLAY: what a streamer's broadcast overlay shows, for adult
        //  members linked to a Stream Team entry.
        public async Task<UIElement> OverlayAsync()
        {
            // Same page shape as the other pages: a title followed by a single card or a message.
            var page = new StackPanel();
            page.Children.Add(Ui.Title("Stream overlay"));
            // A null card falls back to the eligibility message, so the page always has content
            // below its title.
            page.Children.Add(await OverlayCardAsync()
                ?? Ui.Text("The overlay is for adult members linked to a Stream Team entry.", muted: true));
            return page;
        }

        // One line summing up a pilot's overall rating.
        private static string RatingLine(PilotRating r)
            => $"Overall rating: {r.Letter} ({r.Score}%, over {r.Flights:N0} {(r.Flights == 1 ? "flight" : "flights")}).";

        // Flights flown outside the airline. They never count toward rank or
        // hours, so they get their own list. Null when there are none.
        private Border? FreeLogbookCard(PilotRecord p)
        {
            // Returns null for both a null and an empty list, so callers can simply leave the card
            // out.
            if (p.FreeLogbook is not { Count: > 0 } fs)
                return null;
            return Ui.Card(
                Ui.SubTitle("Free flights"),
                Ui.Text($"Outside the airline: {p.FreeHours ?? 0:N1} hours. These never count towards rank or hours.", muted: true),
                Ui.Table(["Date", "Flight", "Route", "Type", "Time", "Landing"],
                    fs.Select(f => new object[] {
                        (DateTime.TryParse(f.Date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.ToString("d MMM yyyy") : f.Date),
                        f.Flight, f.From + " to " + f.To, f.Type, Ui.Time(f.Minutes),
                        (f.LandingFpm is int fp ? $"{fp} fpm" : "–") }),
                    [1.4, 1.2, 1.6, 1, 1, 1]));
        }

        // The logbook as one table, each flight linking to its own page on
        // the site.
        private Border LogbookCard(PilotRecord p) => Ui.Card(
            Ui.SubTitle("Flights"),
            p.Logbook.Count == 0 ? Ui.Text("No flights yet.", muted: true) : Ui.Table(
                ["Date", "Flight", "Route", "Type", "Time", "Landing", "On time", "Grade", ""],
                p.Logbook.Select(f => new object[] {
                    DateTime.Parse(f.FlownOn, CultureInfo.InvariantCulture).ToString("d MMM yyyy"),
                    f.Flight, $"{f.From} to {f.To}{(f.Diverted ? f.DivertReason != null ? " (diverted: " + f.DivertReason + ")" : " (diverted)" : "")}{(f.With is not null ? $" ({f.With})" : "")}", f.Type, Ui.Time(f.Minutes),
                    (f.LandingFpm is int fpm ? $"{fpm} fpm" : "By hand"),
                    Punctuality(f), (f.Grade ?? ""),
                    (p.Self && f.LandingFpm is not null
                        ? Ui.Row(Ui.Button("Report", () => { _ = ShowFlightReportAsync(f.Id, $"{f.Flight}, {f.From} to {f.To}"); }, "SmallGhost"),
                                 Ui.Button("View", () => _host.OpenSite($"/airline/flights/{f.Id}"), "SmallGhost"))
                        : Ui.Button("View", () => _host.OpenSite($"/airline/flights/{f.Id}"), "SmallGhost")) }),
                [1.7, 1.3, 2.0, 0.8, 1.0, 1.1, 1.5, 0.8, p.Self ? 1.4 : 1.2]));
    }
}
