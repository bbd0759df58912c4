namespace JalsaTor.Nucleo;

using System;

/// <summary>La parte del audio que se puede comprobar sin tener audio delante.</summary>
public static class Senal
{
    /// <summary>Media de canales, muestra a muestra. Si ya son uno, los devuelve tal cual.</summary>
    public static float[] AMono(ReadOnlySpan<float> intercalado, int canales)
    {
        // One channel or fewer returns a copy; zero channels never reaches the division.
        if (canales <= 1) return intercalado.ToArray();
        // A trailing incomplete frame is dropped: 7 samples in stereo give 3.
        var mono = new float[intercalado.Length / canales];
        for (var i = 0; i < mono.Length; i++)
        {
            var suma = 0f;
            for (var c = 0; c < canales; c++) suma += intercalado[i * canales + c];
            // Averaging rather than summing keeps the result inside [-1, 1] when the inputs are.
            mono[i] = suma / canales;
        }
        return mono;
    }

    /// <summary>Pasa a 16 bits, recortando lo que se salga de [-1, 1].</summary>
    public static void AInt16(ReadOnlySpan<float> muestras, Span<short> destino)
    {
        // The destination must be at least as long as the input, otherwise indexing throws.
        for (var i = 0; i < muestras.Length; i++)
            destino[i] = (short)Math.Round(Math.Clamp(muestras[i], -1f, 1f) * 32767f);
    }
}
