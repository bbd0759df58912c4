namespace JalsaTor.Nucleo;

/// <summary>Cómo se nombra en el acta cada pista</summary>
public static class Pistas
{
    /// <summary>El nombre de la pista en el acta</summary>
    public static string Nombre(this Pista pista) => pista == Pista.Mic ? "mic" : "sistema";

    /// <summary>La pista de un nombre del acta</summary>
    public static Pista? Leer(string? nombre) => nombre switch
    {
        "mic" => Pista.Mic,
        "sistema" or "system" => Pista.Sistema,
        _ => null
    };
}
