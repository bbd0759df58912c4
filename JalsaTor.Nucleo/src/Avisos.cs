using System.Globalization;

namespace JalsaTor.Nucleo;

/// <summary>Una notificación: su id (uno por aviso), el título, el texto y la reunión a la que lleva al pulsarla.</summary>
public sealed class Aviso(string id, string titulo, string texto, Guid? reunion = null)
{
    public string Id { get; } = id;
    public string Titulo { get; } = titulo;
    public string Texto { get; } = texto;
    public Guid? Reunion { get; } = reunion;
}

/// <summary>
/// Por donde salen los avisos. Un aviso que no puede darse (las notificaciones aún sin iniciar)
/// se apunta en el diario y no rompe a quien avisa.
/// </summary>
public sealed class Avisos(Action<Aviso> notificar)
{
    public void Dar(Aviso aviso)
    {
        try { notificar(aviso); }
        catch (Exception error) { Registro.Escribir($"aviso {aviso.Id} sin dar: {error.GetType().Name}: {error.Message}"); }
    }

    // Los ids caben en los 64 caracteres de la etiqueta de una notificación: uno por reunión y
    // cosa, y los que se repiten, uno por rato.
    public static string IdReanudada(Guid id, DateTime cuando) => $"reanudada-{id:N}-{Hora(cuando)}";
    public static string IdSinDisco(Guid id, DateTime cuando) => $"sindisco-{id:N}-{Hora(cuando)}";
    public static string IdEnvio(Guid id) => $"envio-{id:N}";
    public static string IdActa(Guid id) => $"acta-{id:N}";

    /// <summary>La reunión que lleva una notificación pulsada, si lleva alguna.</summary>
    public static Guid? ReunionDe(IReadOnlyDictionary<string, string> argumentos)
        => argumentos.TryGetValue("reunion", out var reunion) && Guid.TryParse(reunion, out var id) ? id : null;

    private static string Hora(DateTime cuando) => cuando.ToString("yyyyMMddHH", CultureInfo.InvariantCulture);
}
