using TorviRa.Core.Events;

namespace TorviRa.Core;

// Reply carrying one happening.
public sealed record HappeningReply(Happening Event);
