using System.IO;
using System.Text.Json.Nodes;

namespace JalsaTor.Nucleo;

/// <summary>Un documento en un formato concreto.</summary>
public sealed record Adjunto(QueExportar Que, FormatoExportar Formato);

/// <summary>Un fichero exportado: nombre, tipo y contenido.</summary>
public sealed record FicheroExportado(string Nombre, string Tipo, byte[] Datos);

/// <summary>Los formatos que da cada documento y sus nombres de camino.</summary>
public static class Exportacion
{
    /// <summary>Los formatos disponibles para cada documento.</summary>
    public static IReadOnlyList<FormatoExportar> Formatos(QueExportar que) => que == QueExportar.Acta
        ? [FormatoExportar.Pdf, FormatoExportar.Docx, FormatoExportar.Md]
        : [FormatoExportar.Pdf, FormatoExportar.Docx, FormatoExportar.Txt];

    /// <summary>¿Se da ese documento en ese formato?</summary>
    public static bool Vale(QueExportar que, FormatoExportar formato) => Formatos(que).Contains(formato);

    /// <summary>La palabra del documento.</summary>
    public static string Clave(QueExportar que) => que == QueExportar.Acta ? "acta" : "transcripcion";

    /// <summary>La palabra del formato.</summary>
    public static string Clave(FormatoExportar formato) => formato switch
    {
        FormatoExportar.Pdf  => "pdf",
        FormatoExportar.Docx => "docx",
        FormatoExportar.Md   => "md",
        _                    => "txt",
    };

    /// <summary>La extensión del formato.</summary>
    public static string Extension(FormatoExportar formato) => "." + Clave(formato);

    /// <summary>
    /// Los adjuntos tal cual van en el cuerpo del envío — sin repetidos y sin las combinaciones
    /// que no existen.
    /// </summary>
    public static JsonArray Lista(IEnumerable<Adjunto> adjuntos)
    {
        var lista = new JsonArray();
        // Distinct works because Adjunto is a record with value equality; invalid pairs such as
        // Acta with Txt are dropped silently.
        foreach (var a in adjuntos.Distinct().Where(a => Vale(a.Que, a.Formato)))
            lista.Add(new JsonObject
            {
                ["que"] = Clave(a.Que),
                ["formato"] = Clave(a.Formato),
            });
        return lista;
    }

    /// <summary>
    /// Lo que el usuario ha escrito → un nombre de fichero admisible: sin caracteres prohibidos ni
    /// de control, sin puntos ni blancos en los extremos, con la extensión del formato, como mucho
    /// 150 caracteres antes de ella y, si queda vacío, el nombre por defecto.
    /// </summary>
    public static string NombreSeguro(string nombre, FormatoExportar formato, string porDefecto)
    {
        // The fixed list adds Windows-reserved characters, since on other systems
        // GetInvalidFileNameChars returns only a few.
        var prohibidos = Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '/', '\\', '|', '?', '*']).ToHashSet();
        var limpio = new string((nombre ?? "").Select(c => prohibidos.Contains(c) || char.IsControl(c) ? ' ' : c).ToArray());
        // Runs of blanks collapse to one, so "a  /  b" becomes "a b"; dots at the ends go to avoid
        // hidden names or names the system trims.
        limpio = string.Join(' ', limpio.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim('.', ' ');

        var ext = Extension(formato);
        // A typed extension is removed so "acta.PDF" gives "acta.pdf" and not "acta.PDF.pdf".
        if (limpio.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
            limpio = limpio[..^ext.Length].TrimEnd('.', ' ');
        // The default name is not cleaned or trimmed here and is trusted to be a valid name.
        if (limpio.Length == 0) limpio = porDefecto;
        // The 150 limit applies before the extension, so the result is at most 150 characters plus
        // ".docx".
        if (limpio.Length > 150) limpio = limpio[..150].TrimEnd('.', ' ');
        return limpio + ext;
    }

    /// <summary>Los adjuntos que se ofrecen para el correo.</summary>
    public static readonly IReadOnlyList<Adjunto> AdjuntosCorreo =
    [
        new(QueExportar.Acta, FormatoExportar.Pdf),
        new(QueExportar.Acta, FormatoExportar.Docx),
        new(QueExportar.Transcripcion, FormatoExportar.Pdf),
        new(QueExportar.Transcripcion, FormatoExportar.Docx),
    ];

    /// <summary>El que va marcado por defecto.</summary>
    public static readonly Adjunto PorDefecto = new(QueExportar.Acta, FormatoExportar.Pdf);
}
