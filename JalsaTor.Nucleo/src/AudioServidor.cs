namespace JalsaTor.Nucleo;

/// Cuándo caduca un audio del servidor, si ya se ha borrado y cuándo quedó listo.
public sealed record EstadoAudioServidor(DateTimeOffset? Caduca, bool Borrado, DateTimeOffset? ListaEn)
{
    /// La fecha de caducidad con un plazo dado: tantos días como marque el plazo
    /// desde que quedó lista la entrega. Sin lista, no se sabe.
    public DateTimeOffset? Fecha(PlazoAudio plazo) =>
        ListaEn?.AddHours(24 * (int)plazo);

    /// true mientras no haya pasado la fecha de caducidad con ese plazo. Un audio sin
    /// caducidad conocida (todavía sin lista) cuenta como disponible.
    public bool Disponible(PlazoAudio plazo, DateTimeOffset? ahora = null) =>
        Fecha(plazo) is not { } f || f > (ahora ?? DateTimeOffset.UtcNow);

    /// El plazo al que corresponde la caducidad de la fila, mirando cuál da esa fecha
    /// (con un minuto de margen). Si ninguno coincide, o no hay caducidad, null.
    public PlazoAudio? PlazoActual
    {
        // Each plazo value is tried in turn. The first whose computed date is within 60 seconds of
        // Caduca is returned.
        get
        {
            // Without a known expiry there is nothing to compare against.
            if (Caduca is not { } c) return null;
            foreach (var p in Enum.GetValues<PlazoAudio>())
                if (Fecha(p) is { } f && Math.Abs((f - c).TotalSeconds) < 60) return p;
            return null;
        }
    }
}

/// Un trozo de audio que el servidor ofrece para bajar: su número, los segundos que
/// le tocan y la URL de donde bajarlo.
public sealed record TrozoDescarga(int Indice, double Segundos, Uri Url);

/// El audio de un acta preparado para bajarse: la caducidad y los trozos de las dos
/// pistas.
public sealed record AudioServidor(DateTimeOffset? Caduca, IReadOnlyList<TrozoDescarga> Mic,
    IReadOnlyList<TrozoDescarga> Sistema);
