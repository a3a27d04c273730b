using System.Globalization;
using System.Text.RegularExpressions;

namespace SyreTo.Core;

/// <summary>Parses GPS coordinates as the metadata reader writes them.</summary>
public static class GeoUtil
{
    private static readonly Regex DmsPattern = new(
        @"^\s*(?<sign>[-+])?\s*(?<deg>\d+(?:[.,]\d+)?)\s*°\s*(?:(?<min>\d+(?:[.,]\d+)?)\s*['′]\s*)?(?:(?<sec>\d+(?:[.,]\d+)?)\s*(?:""|″|'')\s*)?(?<hem>[NSEWnsew])?\s*$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Turns "47° 36' 22.8"" (optionally signed or followed by N/S/E/W) or a plain decimal such as
    /// "-47.6063" into decimal degrees; S and W give negative values. Returns null for anything else.
    /// </summary>
    public static double? ParseCoordinateString(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        if (double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double plain))
            return plain;

        Match match = DmsPattern.Match(text);
        if (!match.Success)
            return null;

        double value = Parse(match.Groups["deg"].Value)
                       + Parse(match.Groups["min"].Value) / 60d
                       + Parse(match.Groups["sec"].Value) / 3600d;

        string hemisphere = match.Groups["hem"].Value.ToUpperInvariant();
        if (match.Groups["sign"].Value == "-" || hemisphere is "S" or "W")
            value = -value;

        return value;
    }

    private static double Parse(string part) =>
        string.IsNullOrEmpty(part) ? 0d : double.Parse(part.Replace(',', '.'), CultureInfo.InvariantCulture);
}
