using System.Globalization;

namespace TorviRa.Core;

/// <summary>
/// What the desktop alerts say: which of the site's notifications are new since the last one
/// mentioned, and when the pilot's next scheduled leg is due off.
/// </summary>
public static class AlertRules
{
    /// <summary>
    /// The unread notifications newer than <paramref name="lastId"/>, oldest first, and the newest
    /// id seen so far. A negative <paramref name="lastId"/> means the feed was never read: nothing
    /// counts as new then, and only the newest id is learnt.
    /// </summary>
    public static (List<NotificationRow> Fresh, int Latest) NewAlerts(List<NotificationRow> feed, int lastId)
    {
        int newest = feed.Count == 0 ? 0 : feed.Max(n => n.Id);
        if (lastId < 0) return ([], newest);
        var fresh = feed.Where(n => n.Id > lastId && !n.Read).OrderBy(n => n.Id).ToList();
        // The latest id never goes back, so a feed that has dropped its newest rows can't bring
        // old ones round again.
        return (fresh, Math.Max(lastId, newest));
    }

    /// <summary>
    /// A leg's departure time as the site writes it, in UTC: a date and time, or a bare time of
    /// day. Null when it can't be read.
    /// </summary>
    public static DateTime? ParseDue(string departs, DateTime nowUtc)
    {
        string text = departs.Trim();
        // A bare time is today's, unless that is more than 12 hours gone, when it is tomorrow's:
        // at 23:50 a leg due off at 00:10 is twenty minutes away, not a day late.
        if (TimeOnly.TryParseExact(text, ["H:mm", "HH:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
        {
            var due = DateTime.SpecifyKind(nowUtc.Date + time.ToTimeSpan(), DateTimeKind.Utc);
            return due < nowUtc.AddHours(-12) ? due.AddDays(1) : due;
        }
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            ? at.UtcDateTime : null;
    }
}
