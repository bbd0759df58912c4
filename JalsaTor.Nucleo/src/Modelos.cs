/*
 * Holds the data shapes for recorded meeting audio, user accounts and plans, processing progress
 * and finished meeting minutes, plus internal classes matching server JSON replies.
 * RespuestaEstado turns the server's raw status strings into a typed ProgresoProcesado that
 * callers can read directly. ActaLista makes its edited copies and its file names without touching
 * the original object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace JalsaTor.Nucleo;

/// <summary>Un trozo de audio grabado de una pista de una reunión.</summary>
public sealed record Trozo(Guid Reunion, Pista Pista, int Indice, double Segundos, string Archivo)
{
    /// <summary>
    /// Joins the track name from Pistas.Nombre with the index padded to four digits, so index 7
    /// gives the name followed by "-0007".
    /// </summary>
    public string Id => $"{Pistas.Nombre(Pista)}-{Indice:D4}";
}

public sealed class Usuario
{
    public string Id { get; set; } = "";
    public string Correo { get; set; } = "";
    public string? Nombre { get; set; }
    public string? Idioma { get; set; }
    public bool GuardarTranscripcion { get; set; } = true;
}

/// <summary>Lo que la cuenta tiene contratado y lo que ha gastado.</summary>
public sealed class Derecho
{
    public string Plan { get; set; } = "gratis";
    public int SegundosIncluidos { get; set; }
    public int SegundosUsados { get; set; }
    public int SegundosExtra { get; set; }
    public List<string> Funciones { get; set; } = new();
    public Prueba? Prueba { get; set; }

    /// <summary>
    /// Unused included seconds never go below zero, and extra seconds add on separately: with 600
    /// included, 700 used and 120 extra, the result is 0 + 120 = 120.
    /// </summary>
    public int SegundosQuedan => Math.Max(0, SegundosIncluidos - SegundosUsados) + Math.Max(0, SegundosExtra);

    /// <summary>
    /// The "cortesia" plan counts as pro just like "pro".
    /// </summary>
    public bool EsPro => Plan is "pro" or "cortesia";
}

public sealed class ConexionIa
{
    public string Ia { get; set; } = "";
    public string? Nombre { get; set; }
    public string Estado { get; set; } = "";
}

internal sealed class RespuestaConexiones
{
    public List<ConexionIa> Conexiones { get; set; } = new();
}

public sealed class Prueba
{
    public string Estado { get; set; } = "pendiente";
    public int Reuniones { get; set; }
    public int Usadas { get; set; }
    public int Quedan { get; set; }
}

public sealed class AccionActa
{
    public string Texto { get; set; } = "";
    public string? Responsable { get; set; }
    public bool Hecha { get; set; }
}

/// <summary>El acta terminada de una reunión.</summary>
public sealed class ActaLista
{
    public string Id { get; set; } = "";
    public string Titulo { get; set; } = "";
    public DateTimeOffset Fecha { get; set; }
    public string Resumen { get; set; } = "";
    public List<string> Decisiones { get; set; } = new();
    public List<AccionActa> Acciones { get; set; } = new();
    public List<string> Preguntas { get; set; } = new();
    public string Markdown { get; set; } = "";

    /// <summary>Copia del acta con la acción indicada marcada (o desmarcada) como hecha.</summary>
    public ActaLista ConAccion(int indice, bool hecha)
    {
        // Serializing and then deserializing through the JsonApp type info gives a deep copy, so
        // marking the copy's action leaves this acta's Acciones unchanged; an indice outside
        // Acciones throws from the list indexer.
        ActaLista copia = JsonSerializer.Deserialize(JsonSerializer.Serialize(this, JsonApp.Default.ActaLista), JsonApp.Default.ActaLista)!;
        copia.Acciones[indice].Hecha = hecha;
        return copia;
    }

    /// <summary>Nombre de archivo a partir del título, sin caracteres que no valgan.</summary>
    public string NombreArchivo(string extension = "md")
    {
        // The explicit characters are added to whatever the current system reports as invalid; any
        // duplicates collapse in the set.
        HashSet<char> malos = "/:\\?%*|\"<>".ToCharArray().Concat(Path.GetInvalidFileNameChars()).ToHashSet();
        // Each bad character becomes '-', then outer whitespace and trailing dots are stripped:
        // "Q3: plan?." becomes "Q3- plan-." and then "Q3- plan-".
        string limpio = new string(Titulo.Select(c => malos.Contains(c) ? '-' : c).ToArray()).Trim().TrimEnd('.');
        // A title that cleans down to nothing falls back to "acta", so the result always has a
        // base name.
        return (limpio.Length == 0 ? "acta" : limpio) + "." + extension;
    }
}

/// <summary>Cómo va el procesado de una reunión en el servidor.</summary>
public sealed record ProgresoProcesado(
    string Estado,
    IReadOnlySet<PasoProcesado> Hechos,
    PasoProcesado? EnCurso,
    string? Fallo,
    Pista? PistaMuda
)
{
    public bool Lista => Estado == "lista";
    public bool Fallida => Estado == "fallida";

    /// <summary>
    /// Divides completed steps by the number of PasoProcesado values; a ready state reports 1.0
    /// whatever Hechos holds.
    /// </summary>
    public double Fraccion => Lista ? 1.0 : (double)Hechos.Count / Enum.GetValues<PasoProcesado>().Length;
}

internal sealed class RespuestaEstado
{
    public string Estado { get; set; } = "";
    public List<string>? Hechos { get; set; }
    public string? EnCurso { get; set; }
    public FalloServidor? Fallo { get; set; }
    public bool? ActaLista { get; set; }
    public DateTimeOffset? AudioCaduca { get; set; }
    public bool? AudioBorrado { get; set; }
    public DateTimeOffset? ListaEn { get; set; }

    public sealed class FalloServidor
    {
        public string Motivo { get; set; } = "";
        public string? Texto { get; set; }
        public string? Pista { get; set; }
    }

    /// <summary>
    /// A missing AudioBorrado counts as not deleted.
    /// </summary>
    public EstadoAudioServidor Audio() => new(AudioCaduca, AudioBorrado ?? false, ListaEn);

    /// <summary>
    /// Unknown or null step names map to null, and Progreso then drops them with OfType.
    /// </summary>
    private static PasoProcesado? Paso(string? s) => s switch
    {
        "transcribir" => PasoProcesado.Transcribir,
        "atribuir" => PasoProcesado.Atribuir,
        "acta" => PasoProcesado.Acta,
        "preguntas" => PasoProcesado.Preguntas,
        "cerrar" => PasoProcesado.Cerrar,
        _ => null
    };

    public ProgresoProcesado Progreso()
    {
        // A missing Hechos list is read as empty, unrecognised names are discarded, and repeated
        // names collapse in the set.
        HashSet<PasoProcesado> hechos = (Hechos ?? new List<string>()).Select(Paso).OfType<PasoProcesado>().ToHashSet();
        // In the "lista" state every step counts as done, even if the server listed fewer.
        if (Estado == "lista")
            hechos = Enum.GetValues<PasoProcesado>().ToHashSet();

        // A failure is reported when the state is "fallida" or when any Fallo object is present;
        // an empty or missing motive becomes "servidor".
        string? fallo = Estado == "fallida" || Fallo is not null
            ? (Fallo?.Motivo is { Length: > 0 } motivo ? motivo : "servidor")
            : null;

        // Once the state is "lista", any step the server still reports as in progress is ignored.
        PasoProcesado? enCurso = Estado == "lista" ? null : Paso(EnCurso);
        // Only a "pista_muda" failure carries a track, which Pistas.Leer parses from the server's
        // string.
        Pista? pistaMuda = Fallo?.Motivo == "pista_muda" ? Pistas.Leer(Fallo.Pista) : null;

        return new ProgresoProcesado(Estado, hechos, enCurso, fallo, pistaMuda);
    }
}

internal sealed class RespuestaAudioConservado
{
    public DateTimeOffset? AudioCaduca { get; set; }
}

internal sealed class TrozoDescargaJson
{
    public int Indice { get; set; }
    public double Segundos { get; set; }
    public string Url { get; set; } = "";
}

internal sealed class RespuestaAudioDescarga
{
    public DateTimeOffset? Caduca { get; set; }
    public List<TrozoDescargaJson>? Mic { get; set; }
    public List<TrozoDescargaJson>? Sistema { get; set; }
}

internal sealed class RespuestaTranscripcion
{
    public string? Texto { get; set; }
    public int Total { get; set; }
    public int Desde { get; set; }
    public int Hasta { get; set; }
    public bool? Caducada { get; set; }
}

internal sealed class RespuestaExportar
{
    public string? Nombre { get; set; }
    public string? Tipo { get; set; }
    public string? Base64 { get; set; }
}

internal sealed class RespuestaEnvio
{
    public int Enviados { get; set; }
    public List<string>? Para { get; set; }
}

internal sealed class RespuestaEntrar
{
    public string Licencia { get; set; } = "";
    public Usuario Usuario { get; set; } = new();
    public Derecho Derecho { get; set; } = new();
}

internal sealed class RespuestaYo
{
    public Usuario Usuario { get; set; } = new();
    public Derecho Derecho { get; set; } = new();
}

internal sealed class RespuestaSubida
{
    public string? Url { get; set; }
    public string? Metodo { get; set; }
    public Dictionary<string, string>? Cabeceras { get; set; }
    public bool? YaSubido { get; set; }
}

internal sealed class RespuestaActa
{
    public ActaLista Acta { get; set; } = new();
}
