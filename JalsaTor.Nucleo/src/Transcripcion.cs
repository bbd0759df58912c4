namespace JalsaTor.Nucleo;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Primera pantalla: el texto de la transcripción partido en líneas, como se verá. Las líneas
/// vacías o en blanco no cuentan.
/// </summary>
public static class Transcripcion
{
    /// <summary>null si sólo hay blancos: no se enseña nada.</summary>
    public static List<string>? Lineas(string? texto)
    {
        // Both "\n" and "\r\n" endings are handled by dropping a trailing '\r'.
        var lineas = (texto ?? "").Split('\n').Select(l => l.TrimEnd('\r'))
                                   .Where(l => l.Trim().Length > 0).ToList();
        // Null rather than an empty list lets callers show nothing.
        return lineas.Count > 0 ? lineas : null;
    }
}

/// <summary>
/// Lo que se entrega en el .txt de "Solo la transcripción": cabecera y transcripción, nada
/// de acuerdos, decisiones ni acciones.
/// </summary>
public static class TranscripcionLimpia
{
    // Lo que no cabe en el nombre de un hablante.
    private const string Vedados = ".?!,;¿¡[]()";

    /// <param name="duracion">"450 min", "117 s" o null.</param>
    public static string Texto(string titulo, string? fecha, string? duracion, string transcripcion)
    {
        var cabecera = new List<string> { titulo.Trim() };
        var ficha = new[] { fecha, duracion }.Select(d => d?.Trim())
                                             .Where(d => !string.IsNullOrEmpty(d)).ToList();
        // Date and duration share one line, for example "2 jun · 45 min"; blanks are left out.
        if (ficha.Count > 0) cabecera.Add(string.Join(" · ", ficha));

        var partes = new List<string>();
        var encabezado = string.Join("\n", cabecera.Where(c => c.Length > 0));
        // A header left empty after trimming is omitted so the file does not start with blank
        // lines.
        if (encabezado.Length > 0) partes.Add(encabezado);
        partes.AddRange(Turnos(transcripcion).Select(
            t => t.Hablante is null ? t.Texto : $"{t.Hablante}: {t.Texto}"));
        // Turns are separated by a blank line and the file always ends in a newline.
        return string.Join("\n\n", partes) + "\n";
    }

    /// <summary>Agrupa las líneas seguidas del mismo hablante.</summary>
    public static List<Turno> Turnos(string transcripcion)
    {
        var turnos = new List<Turno>();
        // Unicode line and paragraph separators split too, so text pasted from other sources
        // breaks into lines.
        var lineas = transcripcion.Split(['\n', '\r', '\u0085', '\u2028', '\u2029'],
                                         StringSplitOptions.RemoveEmptyEntries);
        foreach (var cruda in lineas)
        {
            var linea = cruda.Trim();
            if (linea.Length == 0) continue;
            var (hablante, resto) = Separar(linea);
            // Lo que queda vacío o es sólo marcas entre corchetes no se entrega.
            if (resto.Length == 0 || SoloMarcas(resto)) continue;
            // Consecutive lines of the same speaker merge into one turn with a space.
            if (hablante is not null && turnos.Count > 0 && turnos[^1].Hablante == hablante)
                turnos[^1] = turnos[^1] with { Texto = turnos[^1].Texto + " " + resto };
            else if (hablante is not null)
                turnos.Add(new Turno(hablante, resto));
            else if (turnos.Count == 0)
                // Una línea sin hablante al principio va como turno propio.
                turnos.Add(new Turno(null, resto));
            else
                turnos[^1] = turnos[^1] with { Texto = turnos[^1].Texto + " " + resto };
        }
        return turnos;
    }

    // 40 caracteres: "Inspectora de Control de Calidad A-2:" mide 37.
    /// <returns>Hablante null y la línea entera si no hay hablante.</returns>
    private static (string? Hablante, string Resto) Separar(string linea)
    {
        // Only the first colon counts; "Ana: son las 10:30" keeps "son las 10:30" as text.
        var p = linea.IndexOf(':');
        if (p < 0) return (null, linea);
        var nombre = linea[..p].Trim();
        var resto = linea[(p + 1)..].Trim();
        // The colon must be followed by a space or end the line, so "10:30" or a URL is not read
        // as a speaker.
        var tras = p + 1 < linea.Length ? linea[p + 1] : (char?)null;
        return nombre.Length > 0 && nombre.Length <= 40
               && nombre.IndexOfAny(Vedados.ToCharArray()) < 0
               && (tras is null || char.IsWhiteSpace(tras.Value))
            ? (nombre, resto)
            : (null, linea);
    }

    private static bool SoloMarcas(string texto)
    {
        var resto = texto;
        var hubo = false;
        while (resto.StartsWith('['))
        {
            var cierre = resto.IndexOf(']');
            // An unclosed bracket counts as real text and is kept.
            if (cierre < 0) return false;
            resto = resto[(cierre + 1)..].TrimStart();
            hubo = true;
        }
        // Plain text without any bracket is not "only marks".
        return hubo && resto.Length == 0;
    }

    /// <summary>Lo que dice seguido un hablante.</summary>
    public sealed record Turno(string? Hablante, string Texto);
}
