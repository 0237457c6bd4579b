namespace TorviRa.Core.Atc;

/// <summary>One end of a runway.</summary>
public sealed record RunwayEnd(string Name, int Heading, int LengthFt);

/// <summary>A wind report.</summary>
public sealed record Wind(int? Direction, int Speed, int? Gust)
{
    /// <summary>True when the wind is calm enough to ignore.</summary>
    public bool Calm => Speed < 4;
}
