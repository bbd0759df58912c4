using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace JalsaTor.Nucleo;

/// <summary>Destinatarios, nota y cuerpo de la petición para enviar el acta por correo.</summary>
public static partial class EnvioActa
{
    /// <summary>Máximo de destinatarios a la vez.</summary>
    public const int MaximoPara = 10;

    /// <summary>Tope de la nota, en caracteres.</summary>
    public const int MaximaNota = 1000;

    /// <summary>
    /// Forma de “nombre@dominio.tl”: texto sin espacios partido por una arroba. A propósito
    /// permisiva — aquí solo se mira la forma de la dirección.
    /// </summary>
    [GeneratedRegex(@"^[^\s@<>,;]+@[^\s@<>,;]+\.[^\s@<>,;.]{2,}$", RegexOptions.CultureInvariant)]
    private static partial Regex Forma();

    /// <summary>Lo que separa unas direcciones de otras: blancos, comas y puntos y coma.</summary>
    [GeneratedRegex(@"[\s,;]+")]
    private static partial Regex Separadores();

    /// <summary>¿Tiene pinta de dirección de correo?</summary>
    public static bool EsCorreo(string texto) => texto.Length <= 254 && Forma().IsMatch(texto);

    /// <summary>
    /// Lo que se ha escrito en el cajetín → las direcciones válidas en minúsculas y sin repetidos,
    /// y aparte lo que no parecía una dirección.
    /// </summary>
    public static Destinatarios Leer(string escrito)
    {
        var buenos = new List<string>();
        var paraMirar = new List<string>();

        // Without separators (or with only separators) the split still returns at least one piece,
        // possibly empty, which the length check below skips.
        foreach (var cacho in Separadores().Split((escrito ?? "").Trim()))
        {
            var direccion = cacho.Trim().Trim('<', '>');
            if (direccion.Length == 0) continue;

            // The rejected piece keeps its angle brackets so the user sees exactly what was typed.
            if (!EsCorreo(direccion)) { paraMirar.Add(cacho.Trim()); continue; }
            if (!buenos.Contains(direccion.ToLowerInvariant())) buenos.Add(direccion.ToLowerInvariant());
        }
        return new Destinatarios(buenos, paraMirar);
    }

    /// <summary>La nota recortada y limitada a <see cref="MaximaNota"/>; null si queda vacía.</summary>
    public static string? LimpiarNota(string? nota)
    {
        var n = (nota ?? "").Trim();
        // The cut counts UTF-16 units, so a 1500-character note keeps its first 1000 units.
        return n.Length == 0 ? null : n.Length <= MaximaNota ? n : n[..MaximaNota];
    }

    /// <summary>
    /// El cuerpo JSON de la petición de envío. Los adjuntos solo se incluyen cuando se indican.
    /// </summary>
    public static JsonObject Cuerpo(string reunionId, bool aMi,
                                    IReadOnlyList<string> para, string? nota,
                                    IReadOnlyList<Adjunto>? adjuntos = null)
    {
        var destinos = new JsonArray();
        foreach (var d in para) destinos.Add(d);

        var cuerpo = new JsonObject
        {
            ["reunionId"] = reunionId,
            ["aMi"] = aMi,
            ["para"] = destinos,
            ["nota"] = LimpiarNota(nota),
        };
        // With adjuntos null the key is left out; an empty list sends an empty array instead.
        if (adjuntos != null) cuerpo["adjuntos"] = Exportacion.Lista(adjuntos);
        return cuerpo;
    }
}
