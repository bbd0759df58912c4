namespace JalsaTor.Nucleo;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>De dónde sale el audio.</summary>
public enum Pista { Mic, Sistema }

/// <summary>Un bloque de audio nuevo. Lo da el controlador de audio, así que los
/// formatos son de él, no del llamante.</summary>
public delegate void BloqueAudio(ReadOnlySpan<float> intercalado, int canales, int frecuencia);

/// <summary>En qué punto está una actualización. La puerta mira esto y no un texto: el que tenga
/// que ser para enseñársele al usuario es el programa, que sabe de qué idioma va.</summary>
public enum FaseActualizacion
{
    /// <summary>No hay nada puesto ni se ha pedido.</summary>
    Libre,

    /// <summary>Hay una versión nueva esperando a que el instalador quede libre.</summary>
    Esperando,

    /// <summary>Se está mirando si hay algo nuevo.</summary>
    Buscando,

    /// <summary>Se está bajando.</summary>
    Bajando,

    /// <summary>El instalador está libre y se está instalando.</summary>
    Instalando,

    /// <summary>No se ha podido. Se vuelve a mirar.</summary>
    Fallo,
}

/// <summary>
/// Source of updates; the gate calls Buscar, Bajar and Instalar, and Instalada must be a version
/// VersionMinima can parse, otherwise no update is ever taken.
/// </summary>
public interface IFuenteActualizaciones
{
    string Instalada { get; }
    /// <summary>
    /// Null means no version available.
    /// </summary>
    Task<string?> Buscar();
    /// <summary>
    /// Progress is expected in percent; the gate clamps values outside 0..100.
    /// </summary>
    Task Bajar(Action<int> progreso);
    /// <summary>
    /// Synchronous; any exception is logged by the gate and leaves it in Fallo with the download
    /// discarded.
    /// </summary>
    void Instalar();
}

/// <summary>
/// Storage for the licence string; Leer gives null when none is stored.
/// </summary>
public interface IAlmacenLicencia
{
    string? Leer();
    void Guardar(string licencia);
    void Borrar();
}

/// <summary>En qué punto está la IA que hace la transcripción y el acta.</summary>
public enum EstadoIa
{
    /// <summary>
    /// No connection to the AI service.
    /// </summary>
    SinConectar,

    /// <summary>Conectada, y todavía no ha analizado ninguna reunión de este puesto.</summary>
    ConectadaSinUso,

    /// <summary>
    /// The AI has already analysed at least one meeting from this machine.
    /// </summary>
    YaVeReuniones,
}

/// <summary>
/// Decodifica un .m4a a muestras de 16 bits.
/// </summary>
public interface IDecodificadorAac
{
    /// <summary>
    /// Takes the path of the .m4a and returns all its samples at once.
    /// </summary>
    short[] Decodificar(string aac);
}

/// <summary>Pasa el PCM de al lado a un m4a AAC-LC suelto en el disco.</summary>
public interface ICodificador
{
    /// <param name="pcm">El fichero que deja el adaptador mientras se graba.</param>
    /// <param name="aac">Dónde dejar el resultado.</param>
    /// <param name="frecuencia">A cuánto canta el reloj del casete.</param>
    void Codificar(string pcm, string aac, int frecuencia);
}

/// <summary>
/// Lo mismo que <see cref="ICodificador"/>, de un PCM16 a un .m4a.
/// </summary>
public interface ICodificadorM4a
{
    /// <param name="frecuencia">A cuánto canta el reloj del casete.</param>
    void Codificar(string pcm, string m4a, int frecuencia);
}

/// <summary>Lee un fichero de audio por bloques.</summary>
public interface ILectorArchivo
{
    /// <summary>La duración en segundos, o null si no se sabe.</summary>
    double? Duracion(string ruta);

    /// <summary>
    /// Calls the block delegate repeatedly with the file's own format; the token stops the reading.
    /// </summary>
    void Leer(string ruta, BloqueAudio bloque, CancellationToken ct);
}

/// <summary>En qué paso viene el procesado, para saber cuál puede ser lo que falla.</summary>
public enum PasoProcesado { Transcribir, Atribuir, Acta, Preguntas, Cerrar }

/// <summary>Cuántos días se guarda el audio.</summary>
public enum PlazoAudio
{
    /// <summary>
    /// The numeric values are the day counts, so the enum can be cast directly to a number of days.
    /// </summary>
    UnDia = 1,
    Siete = 7,
    Treinta = 30,
}

/// <summary>A qué formato se exporta.</summary>
public enum FormatoExportar { Pdf, Docx, Md, Txt }

/// <summary>Qué se exporta: el acta o la transcripción.</summary>
public enum QueExportar { Acta, Transcripcion }

/// <summary>Por qué ha fallado una llamada a la nube. El diario dice cuál y no sólo que ha fallado algo.</summary>
public enum TipoError
{
    /// <summary>
    /// Each value names one failure kind; the log records the kind with its code.
    /// </summary>
    SinRed,
    SinEntrar,
    Licencia,
    SinPlan,
    /// <summary>
    /// Tope is also what Cerrar treats as an upload that did not fit in the meeting.
    /// </summary>
    Tope,
    NoExiste,
    NoLista,
    Estado,
    CodigoMal,
    Vacia,
    Actualizar,
    FaltaAudio,
    /// <summary>
    /// Also used when server processing reports failure while waiting for the minutes, with code 0.
    /// </summary>
    Rechazado,
    Servidor,
    NoEnviado,
    Token,
    Cancelado,
    CuentaUnida,
    Caducada,
    /// <summary>Demasiado grande para el límite que fija el servidor.</summary>
    DemasiadoGrande,
}
