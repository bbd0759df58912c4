using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace JalsaTor.Nucleo;

/// <summary>
/// Convierte lo que entrega una pista a mono en la frecuencia de destino, remuestreando solo
/// cuando la frecuencia de la pista difiere.
/// </summary>
public sealed class ConversorPista(int destino)
{
    private FormatoAudio? _formato;
    private Remuestreador? _remuestreador;

    /// <summary>El formato que la pista trae ahora mismo.</summary>
    public FormatoAudio? Formato => _formato;

    /// <summary>
    /// Lo que la pista ha entregado, intercalado en el formato dado → mono en la frecuencia de
    /// destino. Si el formato cambió, el anterior se devuelve en <paramref name="anterior"/>.
    /// </summary>
    public float[] Procesar(ReadOnlySpan<float> intercalado, FormatoAudio formato, out FormatoAudio? anterior)
    {
        anterior = null;
        // An invalid format produces no samples and leaves the stored format untouched.
        if (formato is not { Valido: true }) return [];

        // A first valid format also counts as a change, with anterior set to null.
        if (_formato is not { } visto || visto != formato)
        {
            anterior = _formato;
            _formato = formato;
            // The resampler is rebuilt on every format change, so its state from the old frequency
            // is never mixed in.
            _remuestreador = formato.Frecuencia == destino ? null : new Remuestreador(formato.Frecuencia, destino);
        }

        // Channel downmixing always happens first, so the resampler only ever sees mono.
        float[] mono = Senal.AMono(intercalado, formato.Canales);
        return _remuestreador is null ? mono : _remuestreador.Procesar(mono);
    }
}

/// <summary>De los bytes del sistema a coma flotante, sin depender de la alineación del buffer.</summary>
public static class ConversorMuestras
{
    /// <summary>
    /// Convierte el buffer entero de una pasada. Acepta enteros de 16, 24 o 32 bits y flotantes
    /// de 32. Devuelve cuántos valores llenó, o 0 si el formato no se sabe leer; con
    /// <paramref name="silencio"/> llena ceros.
    /// </summary>
    public static int AFloat(ReadOnlySpan<byte> bytes, int bits, bool esFloat, bool silencio, ref float[] destino)
    {
        if (bits is not (16 or 24 or 32)) return 0;

        // Trailing bytes that do not fill a whole sample are ignored; 10 bytes at 24 bits give 3
        // values.
        int valores = bytes.Length / (bits / 8);
        if (valores == 0) return 0;
        // The buffer only grows, so destino may be longer than valores and only the first valores
        // entries are filled.
        if (destino.Length < valores) destino = new float[valores];

        var salida = destino.AsSpan(0, valores);
        // Silence still reports the real count so timing downstream stays the same.
        if (silencio) { salida.Clear(); return valores; }

        if (esFloat && bits == 32)
        {
            // Cast reads unaligned data per element, so the system buffer can have any alignment.
            MemoryMarshal.Cast<byte, float>(bytes[..(valores * 4)]).CopyTo(salida);
            return valores;
        }
        // Float data is only accepted at 32 bits.
        if (esFloat) return 0;

        if (bits == 16)
            for (int i = 0; i < valores; i++) salida[i] = BinaryPrimitives.ReadInt16LittleEndian(bytes[(i * 2)..]) / 32768f;
        else if (bits == 24)
            for (int i = 0; i < valores; i++)
            {
                // Tres bytes en little-endian, subidos a la parte alta de un entero de 32 bits.
                var b = bytes.Slice(i * 3, 3);
                // Shifting into the top byte keeps the sign, so 0x800000 becomes -1.0 and 0x7FFFFF
                // is just under 1.0.
                salida[i] = (((b[2] << 24) | (b[1] << 16) | (b[0] << 8)) / 2147483648f);
            }
        else
            for (int i = 0; i < valores; i++) salida[i] = BinaryPrimitives.ReadInt32LittleEndian(bytes[(i * 4)..]) / 2147483648f;
        return valores;
    }
}
