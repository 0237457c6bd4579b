namespace TorviRa.Core.Events;

/// <summary>
/// Which ACARS code fails an aircraft when the cabin decides something has happened.
/// </summary>
public static class FailurePlan
{
    /// <summary>
    /// What an Area/Stage pair asks to be thrown, wherever there is something in the
    /// simulator that throws it.
    /// </summary>
    public static readonly Dictionary<(string Area, string Stage), (string? Sim, string Fmc1, string Fmc2)> Real =
        new Dictionary<(string, string), (string?, string, string)>
        {
            [("wildlife", "matters")]     = ("engine1", "ENGINE|ENG 1 SEVERE DAMAGE", "ENGINE|ENG 1 SEVERE DAMAGE"),
            [("systems", "matters")]      = ("engine2", "ENGINE|ENG 2 FLAME-OUT", "ENGINE|ENG 2 FLAME-OUT"),
            [("weather", "matters")]  = (null, "ELECTRICAL|GEN L FAIL", "ELECTRICAL|GEN 1 FAIL"),
            [("systems", "occurrence")]   = (null, "HYDRAULICS|EDP 2 HYD FAIL", "HYDRAULICS|EDP 2 HYD FAIL"),
        };

    /// <summary>The failure for <paramref name="area"/>/<paramref name="stage"/>, or <c>null</c> for none.</summary>
    /// <remarks>
    /// The FMC's code is preferred where the aircraft has one; otherwise the simulator's own.
    /// </remarks>
    public static string? For(string area, string stage, int? fmcModel)
    {
        if (!Real.TryGetValue((area, stage), out var plan))
            return null;

        // Only models 1 and 2 have codes. Any other value, including null, falls back to the
        // simulator's failure.
        var fmc = fmcModel switch { 1 => plan.Fmc1, 2 => plan.Fmc2, _ => null };
        // A pair with no FMC code and a null Sim yields null. For example, ("weather","matters")
        // without a model fails nothing.
        return fmc is not null ? "pmdg " + fmc : plan.Sim is not null ? "sim " + plan.Sim : null;
    }

    /// <summary>
    /// The file the wrapper reads: an "alive" line, then one line per wanted failure.
    /// </summary>
    public static string File(int alive, IEnumerable<string> wanted) =>
        $"alive {alive}\n" + string.Concat(wanted.Select(w => w + "\n"));
}
