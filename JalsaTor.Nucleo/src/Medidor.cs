namespace JalsaTor.Nucleo;

/// <summary>El nivel de un bloque, de 0 a 1: su RMS en dB, de -60 dB (0) a 0 dB (1).</summary>
internal static class Medidor
{
    private const double Suelo = -60;

    public static double Nivel(ReadOnlySpan<float> mono)
    {
        if (mono.IsEmpty) return 0;
        double suma = 0;
        foreach (var m in mono) suma += m * m;
        var db = 10 * Math.Log10(suma / mono.Length + 1e-12);
        return Math.Clamp(1 - db / Suelo, 0, 1);
    }
}
