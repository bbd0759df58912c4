namespace JalsaTor.Nucleo;

/// <summary>Frecuencia de muestreo y número de canales de una pista.</summary>
public readonly record struct FormatoAudio(int Frecuencia, int Canales)
{
    /// <summary>Ambos valores positivos.</summary>
    public bool Valido => Frecuencia > 0 && Canales > 0;

    /// <summary>
    /// Used in trace text, such as "48000 Hz 2 can".
    /// </summary>
    public override string ToString() => $"{Frecuencia} Hz {Canales} can";
}
