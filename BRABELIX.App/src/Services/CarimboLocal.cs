/*
 * Formats ISO timestamp strings as local day/month/year text. They are parsed with the invariant
 * culture, and values without an offset are treated as UTC.
 */
using System.Globalization;

namespace BRABELIX.App.Services;

public static class CarimboLocal
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static DateTimeOffset? Ler(string? iso)
        => string.IsNullOrWhiteSpace(iso)
            || !DateTimeOffset.TryParse(iso, Inv, DateTimeStyles.AssumeUniversal, out var un)
                ? null : un.ToLocalTime();

    /// <summary>
    /// Unparseable input is returned unchanged, and null becomes "".
    /// </summary>
    public static string Data(string? isoUtc)
        => Ler(isoUtc) is { } cv ? cv.ToString("dd/MM/yyyy", Inv) : isoUtc ?? "";

    public static string DataHora(string? isoUtc)
        => Ler(isoUtc) is { } cv ? cv.ToString("dd/MM/yyyy HH:mm", Inv) : isoUtc ?? "";
}
