namespace TorviRa.Core.Voice;

/// <summary>Kokoro voice picks per crew role.</summary>
public static class CabinVoices
{
    /// <summary>Commander</summary>
    public const string Captain = "bm_george";

    /// <summary>Lead cabin attendant</summary>
    public const string Purser = "bf_emma";

    /// <summary>Co-pilot</summary>
    public const string FirstOfficer = "bm_fable*3+bm_daniel";

    /// <summary>
    /// Voice blends for the cabin attendants.
    /// </summary>
    public static readonly string[] Crew =
    {
        "bf_emma+bf_isabella",
        "bf_emma*2+bf_alice",
        "bf_isabella*2+bf_lily",
        "bm_george+bm_fable",
        "bm_george*2+bm_daniel",
        "bm_fable*2+bm_lewis",
    };
}
