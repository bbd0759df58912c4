namespace JalsaTor.Nucleo;

using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

/// <summary>La puerta: busca, baja, instala.</summary>
public sealed class PuertaActualizacion
{
    /// <summary>Tiene un poquito de tiempo porque los lanzamientos salen por pasos.</summary>
    public static readonly TimeSpan Intervalo = TimeSpan.FromHours(1);

    /// <summary>Cuando el instalador está ocupado se sale y guarda este poquito de tiempo: si se espera la hora entera, la puerta puede tardar todo ese rato.</summary>
    public static readonly TimeSpan IntervaloEspera = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Only the update source is asked for versions, downloads and installs; this class keeps the
    /// phase and decides when each step runs.
    /// </summary>
    private readonly IFuenteActualizaciones _fuente;
    private readonly Func<bool> _ocupado;
    private readonly string _archivo;
    /// <summary>
    /// Set for the whole of Mirar, so a second call made while one is still awaiting returns at
    /// once instead of downloading twice.
    /// </summary>
    private bool _mirando;
    /// <summary>
    /// True once the version in Version has been fully downloaded; it is cleared when the version
    /// changes or installing throws.
    /// </summary>
    private bool _bajada;

    /// <param name="fuente">De dónde salen las versiones.</param>
    /// <param name="ocupado">Pregunta si el instalador está en marcha — lo da el programa, que conoce sus procesos.</param>
    public PuertaActualizacion(IFuenteActualizaciones fuente, Func<bool> ocupado,
                               string? archivo = null)
    {
        _fuente = fuente;
        _ocupado = ocupado;
        // Without an explicit path the remembered version lives under the per-user root, next to
        // the rest of the app's data.
        _archivo = archivo ?? Path.Combine(Carpetas.Raiz, "actualizacion.json");
    }

    /// <summary>En qué punto está la puerta.</summary>
    public FaseActualizacion Fase { get; private set; } = FaseActualizacion.Libre;

    /// <summary>La versión que está esperando.</summary>
    public string? Version { get; private set; }

    /// <summary>Cuánto lleva bajada. La barra de la ventana la pinta con esto.</summary>
    public int Progreso { get; private set; }

    /// <summary>Si la puerta no deja grabar: mientras busca, baja, instala o tras un fallo.</summary>
    public bool Tapa => Fase is FaseActualizacion.Buscando or FaseActualizacion.Bajando
                              or FaseActualizacion.Instalando or FaseActualizacion.Fallo;

    /// <summary>Para que se repinte. La puerta no conoce ninguna ventana.</summary>
    public event Action? Cambio;

    /// <summary>
    /// Se mira al arrancar. Una versión recordada de una sesión anterior que sigue por encima
    /// de la instalada vuelve a ponerse en seguida; después se busca en la red.
    /// </summary>
    public Task Arrancar()
    {
        var recordada = Recordada();
        // A remembered version that no longer parses or is not above the installed one is deleted,
        // so an update that already went in does not block recording again.
        if (recordada is not null && VersionMinima.EstaPorDebajo(_fuente.Instalada, recordada))
        {
            Version = recordada;
            // Busy installer means waiting; otherwise the gate is shown as covering at once,
            // before the network answers.
            Poner(_ocupado() ? FaseActualizacion.Esperando : FaseActualizacion.Buscando);
        }
        else
            Olvidar();

        // The network check still runs, so an out-of-date remembered version gets corrected by
        // Mirar.
        return Mirar();
    }

    /// <summary>
    /// Busca una versión nueva y, si la hay, la baja y la instala.
    /// </summary>
    public async Task Mirar()
    {
        // While installing, a new check could change Version or the downloaded flag beneath the
        // running installer.
        if (_mirando || Fase == FaseActualizacion.Instalando) return;
        _mirando = true;
        try
        {
            // Tras un fallo se vuelve a buscar.
            if (Fase == FaseActualizacion.Fallo) Poner(FaseActualizacion.Buscando);

            // With a finished download the source is not asked again; the same version goes
            // straight on to install.
            var nueva = _bajada ? Version : await _fuente.Buscar();

            if (nueva is null || !VersionMinima.EstaPorDebajo(_fuente.Instalada, nueva))
            {
                // Lo que no se entiende no se toma por una versión nueva: se deja dicho.
                if (nueva is not null && VersionMinima.Partir(nueva) is null)
                    Registro.Escribir($"actualizar: la versión {nueva} no se entiende, no se tapa");

                // Nothing newer (or an unparseable answer) releases the gate and forgets the
                // remembered version.
                Olvidar();
                Version = null;
                Poner(FaseActualizacion.Libre);
                return;
            }

            // A different version makes any earlier download useless, so it must be downloaded
            // again.
            if (nueva != Version) _bajada = false;
            Version = nueva;
            // Written before downloading, so closing the app mid-download still brings the version
            // back on next start.
            Recordar(nueva);           // a partir de aquí, lo que vuelva al arrancar no es de entonces
            if (!_bajada)
            {
                // Taparse cuando se sabe que la versión es, no cuando se baja: bajarla tarda.
                if (!_ocupado()) Poner(FaseActualizacion.Bajando);
                Progreso = 0;
                // The reported progress is clamped to 0..100; the change event fires only in the
                // Bajando phase, so progress during Esperando does not repaint.
                await _fuente.Bajar(p => { Progreso = Math.Clamp(p, 0, 100);
                    if (Fase == FaseActualizacion.Bajando) Cambio?.Invoke(); });
                _bajada = true;
                Registro.Escribir($"versión {nueva} bajada");
            }

            Seguir();
        }
        catch (Exception e)
        {
            // Con el instalador ocupado se espera a que quede libre; si no, queda en fallo y
            // se vuelve a mirar la próxima vez.
            Registro.Escribir("actualizar: " + e.GetType().Name);
            // Any exception ends here, including one from the download; the busy check decides
            // whether Revisar or the next Mirar picks it up.
            Poner(_ocupado() ? FaseActualizacion.Esperando : FaseActualizacion.Fallo);
        }
        finally { _mirando = false; }
    }

    /// <summary>
    /// Se llama de vez en cuando mientras se espera: si el instalador ya está libre, sigue
    /// con lo bajado o vuelve a mirar.
    /// </summary>
    public void Revisar()
    {
        // Does nothing unless waiting, the installer is free and no check is running.
        if (Fase != FaseActualizacion.Esperando || _ocupado() || _mirando) return;
        if (_bajada) { Seguir(); return; }
        _ = Mirar();
    }

    private void Seguir()
    {
        // The installer may have become busy between download and install; waiting avoids
        // launching a second one.
        if (_ocupado()) { Poner(FaseActualizacion.Esperando); return; }
        Poner(FaseActualizacion.Instalando);
        Registro.Escribir($"se instala la versión {Version}");
        try { _fuente.Instalar(); }
        catch (Exception e)
        {
            Registro.Escribir("instalar: " + e.GetType().Name);
            _bajada = false;        // el fichero puede estar dañado: se baja bien la próxima vez
            Poner(FaseActualizacion.Fallo);
        }
    }

    private void Poner(FaseActualizacion fase)
    {
        // The change event fires only on a real change, so repeated sets do not repaint.
        if (Fase == fase) return;
        Fase = fase;
        Cambio?.Invoke();
    }

    // Lo que se anunció se recuerda, porque si se cierra el programa y se vuelve a abrir se
    // perdería.

    private string? Recordada()
    {
        try
        {
            // A missing file, bad JSON or a non-string "version" all read as nothing remembered.
            if (File.Exists(_archivo) && JsonNode.Parse(File.ReadAllText(_archivo)) is JsonObject o
                && o["version"] is JsonValue v && v.TryGetValue<string>(out var version))
                return version;
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException
                                                        or UnauthorizedAccessException
                                                        or InvalidOperationException)
        { /* se busca otra vez y ya está */ }
        return null;
    }

    private void Recordar(string version)
    {
        try
        {
            // The folder may not exist on first run.
            Directory.CreateDirectory(Path.GetDirectoryName(_archivo)!);
            File.WriteAllText(_archivo, new JsonObject { ["version"] = version }.ToJsonString());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Registro.Escribir("actualizar: no se pudo recordar la versión (" + e.GetType().Name + ")");
        }
    }

    private void Olvidar()
    {
        // File.Delete does not throw when the file is absent, so forgetting twice is harmless.
        try { File.Delete(_archivo); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
