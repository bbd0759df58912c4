namespace JalsaTor.Nucleo;

using System.Text.RegularExpressions;

/// <summary>
/// Compara versiones: si la instalada está por debajo de otra.
/// </summary>
public static class VersionMinima
{
    // Número que llega de fuera: se acota a nueve cifras por parte para que quepa en un int.
    private static readonly Regex Patron = new(@"^v?(\d{1,9})(?:\.(\d{1,9}))?(?:\.(\d{1,9}))?(?:[-+][0-9A-Za-z.-]+)?$");

    /// <summary>'X', 'X.Y' o 'X.Y.Z' y basta. Null si no se entiende.</summary>
    public static (int mayor, int menor, int parche)? Partir(string? texto)
    {
        // A null text matches nothing, so Partir gives null for it.
        var m = Patron.Match(texto?.Trim() ?? "");
        // Missing minor or patch parts count as 0: "2" equals "2.0.0". Nine digits always fit in
        // an int, so int.Parse cannot overflow.
        int Parte(int i) => m.Groups[i].Success ? int.Parse(m.Groups[i].Value) : 0;
        // Pre-release and build suffixes are accepted but ignored, so "1.2.3-beta" compares equal
        // to "1.2.3".
        return m.Success ? (Parte(1), Parte(2), Parte(3)) : null;
    }

    /// <summary>Lo que hay debajo de lo mínimo. Si no se entiende alguna de las dos cosas, no.</summary>
    public static bool EstaPorDebajo(string? instalada, string? minima)
        => Partir(instalada) is { } a && Partir(minima) is { } b && a.CompareTo(b) < 0;
}
