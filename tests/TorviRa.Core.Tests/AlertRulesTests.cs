/*
 * Pins down AlertRules. NewAlerts takes a notification feed and the last seen id, and returns the
 * unread rows newer than that id plus the updated latest id. ParseDue turns a due-time string into
 * a UTC DateTime relative to a given now.
 */
using TorviRa.Core;

namespace TorviRa.Core.Tests;

public sealed class AlertRulesTests
{
    /// <summary>
    /// Every row has the same time, so only the id and the read flag matter to NewAlerts.
    /// </summary>
    static NotificationRow Row(int id, bool read = false) =>
        new(id, "Title " + id, "Body", DateTimeOffset.UnixEpoch, read);

    [Fact]
    public void NewAlertsAreTheUnreadOnesAfterTheLastSeenOldestFirst()
    {
        // With 6 last seen, row 5 is too old and row 8 is read, which leaves 7 and 9, returned in
        // ascending order. The latest becomes the highest id, 9.
        var (fresh, latest) = AlertRules.NewAlerts([Row(9), Row(7), Row(8, read: true), Row(5)], 6);

        Assert.Equal([7, 9], fresh.Select(n => n.Id));
        Assert.Equal(9, latest);
    }

    [Fact]
    public void AFeedNeverReadOnlyLearnsTheLatestId()
    {
        // A last seen of -1 alerts nothing and only records the feed's highest id, 12. An empty
        // feed gives 0.
        var (fresh, latest) = AlertRules.NewAlerts([Row(3), Row(12)], -1);

        Assert.Empty(fresh);
        Assert.Equal(12, latest);
        Assert.Equal(0, AlertRules.NewAlerts([], -1).Latest);
    }

    [Fact]
    public void TheLatestIdNeverGoesBack()
    {
        // A feed whose highest id is 4 leaves the last seen 10 in place.
        var (fresh, latest) = AlertRules.NewAlerts([Row(4)], 10);

        Assert.Empty(fresh);
        Assert.Equal(10, latest);
    }

    [Fact]
    public void ADueTimeWithADateIsReadAsUtc()
    {
        var now = new DateTime(2025, 6, 1, 9, 0, 0, DateTimeKind.Utc);

        Assert.Equal(new DateTime(2025, 6, 1, 9, 20, 0, DateTimeKind.Utc), AlertRules.ParseDue("2025-06-01 09:20", now));
        Assert.Equal(DateTimeKind.Utc, AlertRules.ParseDue("2025-06-01T11:20:00+02:00", now)!.Value.Kind);
        // The +02:00 offset is converted, so 11:20 there is 09:20 UTC.
        Assert.Equal(new DateTime(2025, 6, 1, 9, 20, 0), AlertRules.ParseDue("2025-06-01T11:20:00+02:00", now));
    }

    [Fact]
    public void ABareTimeJustPastMidnightIsTomorrows()
    {
        var now = new DateTime(2025, 6, 1, 23, 50, 0, DateTimeKind.Utc);

        // At 23:50, a bare 00:10 rolls to the next day. 14:00 is also earlier than now yet stays
        // on the same day, so only a time shortly after midnight moves forward.
        Assert.Equal(new DateTime(2025, 6, 2, 0, 10, 0, DateTimeKind.Utc), AlertRules.ParseDue("00:10", now));
        Assert.Equal(new DateTime(2025, 6, 1, 14, 0, 0, DateTimeKind.Utc), AlertRules.ParseDue("14:00", now));
    }

    [Fact]
    public void ADueTimeThatCantBeReadIsNull()
    {
        // An empty string gives null rather than an exception or a default time.
        Assert.Null(AlertRules.ParseDue("", DateTime.UtcNow));
    }
}
