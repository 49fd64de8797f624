namespace UltimateAscent.Features.Weather;

/// <summary>The three storms that ascent 25 keeps on every map.</summary>
internal enum StormKind
{
    Rain,
    Wind,
    Snow,
}
