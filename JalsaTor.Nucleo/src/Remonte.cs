namespace JalsaTor.Nucleo;

/// <summary>
/// Cuándo hay que volver a montar la captura: al cambiar el aparato o su formato, y cómo
/// describir el HRESULT que la detuvo.
/// </summary>
public static class Remonte
{
    /// <summary>El HRESULT del aparato invalidado (p. ej. un Bluetooth que se desconecta).</summary>
    public const int DispositivoInvalidado = unchecked((int)0x88890004);

    /// <summary>
    /// Sí cuando no está montado o cuando el aparato no es el que se montó; también cuando el
    /// formato actual es válido y difiere del montado. Si alguno de los formatos no se conoce, no.
    /// </summary>
    public static bool Debe(bool montado, string? idMontado, string? idActual,
                            FormatoAudio? formatoMontado, FormatoAudio? formatoActual)
    {
        // A device change triggers a remount even when the format is unknown or equal.
        if (!montado || idActual != idMontado) return true;

        // A change only counts when the current format is valid and the mounted one is known; an
        // invalid or null current format never forces a remount.
        return formatoActual is { Valido: true } act && formatoMontado is { } monto && act != monto;
    }

    /// <summary>Texto para la traza del motivo del remonte.</summary>
    public static string Motivo(int hresult) => hresult == DispositivoInvalidado
        ? "aparato invalidado"
        : $"captura parada {hresult:X8}";
}
