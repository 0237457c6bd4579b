using System.Collections.Generic;

namespace TorviRa.Core;

// How one event was handled: the area, the verdict, what was done, what was
// missed, and how much was lost.
public sealed record EventHandling(
    string Area, string Verdict, List<string> Did, List<string> Missed, int Lost);
