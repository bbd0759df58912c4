using System.IO;
using System.Runtime.InteropServices;

namespace JalsaTor.Nucleo;

/// <summary>
/// Lo que se oye y se graba, en el sitio donde habrá de estar.
/// </summary>
/// <remarks>
/// Por tramos de un minuto: cada tramo se escribe en un .pcm y, al cerrarse, se codifica en orden tras el anterior.
/// Lo que una reunión deje en disco sin codificar se recoge con `CodificarPendientes`.
/// </remarks>
public sealed class PistaEnDisco : IDisposable
{
    public const int Frecuencia = 48_000;
    public const int SegundosTrozo = 60;

    /// <summary>
    /// At 48 kHz and 60 s a full chunk holds 2,880,000 samples, or 5,760,000 bytes of 16-bit PCM.
    /// </summary>
    const int MuestrasTrozo = Frecuencia * SegundosTrozo;
    const string Pcm = ".pcm";

    readonly Guid _reunion;
    readonly CarpetaTrozos _carpeta;
    readonly ICodificador _codificador;
    readonly Alineador _alineador;
    readonly Lock _cerrojo = new();

    FileStream? _fichero;
    int _indice;
    long _enTrozo;
    long _sinVolcar;
    Task _cola = Task.CompletedTask;

    public Pista Pista { get; }

    /// <summary>Un tramo ya en su sitio, en orden: aquí está lo que no debe perderse.</summary>
    public event Action<Trozo>? TrozoListo;

    /// <param name="holgura">Segundos de más entre lo que se espera y lo que haya hasta reabrir la cuenta.</param>
    public PistaEnDisco(Guid reunion, Pista pista, CarpetaTrozos carpeta, ICodificador codificador,
        double holgura = 0.5)
    {
        _reunion = reunion;
        Pista = pista;
        _carpeta = carpeta;
        _codificador = codificador;
        _alineador = new Alineador(Frecuencia, holgura);
        // Takes the later of the next index on disk and one past any leftover .pcm of this track,
        // so a restart never appends to or overwrites a chunk still waiting to be encoded.
        _indice = Math.Max(carpeta.SiguienteIndice(reunion, pista),
            Pendientes(carpeta, reunion).Where(p => p.Pista == pista).Select(p => p.Indice + 1).DefaultIfEmpty(0).Max());

        // Desde donde haya quedado en disco: los trozos cerrados están ahí, y un rearranque seguido no deja agujero.
        _alineador.Empezar(carpeta.Segundos(reunion, pista));
    }

    /// <summary>Lo que ya ha pasado por esta pista según su propio reloj, independientemente de dónde acaben los trozos.</summary>
    public double Segundos
    {
        get { using var _ = _cerrojo.EnterScope(); return _alineador.Segundos; }
    }

    public void Escribir(ReadOnlySpan<float> muestras, double hora)
    {
        using var _ = _cerrojo.EnterScope();
        // Silence goes in before the samples, so a gap in the incoming clock becomes zeros on disk
        // and the track stays aligned with real time.
        Ceros(_alineador.CerosAntes(hora, muestras.Length));
        var muestras16 = new short[muestras.Length];
        Senal.AInt16(muestras, muestras16);
        Poner(muestras16);
    }

    /// <summary>
    /// Lo que se sabe que existió aunque nadie lo oyera.
    /// </summary>
    public void Rellenar(double hora)
    {
        using var _ = _cerrojo.EnterScope();
        Ceros(_alineador.Relleno(hora));
    }

    /// <summary>Al cierre de una reunión o cuando el trozo ya no se recupera con nada.</summary>
    public bool CortarTrozo(double minimoSegundos = 1)
    {
        using var _ = _cerrojo.EnterScope();
        // At least one sample is always required, so a zero or negative minimum never produces an
        // empty chunk.
        if (_enTrozo < Math.Max(1, minimoSegundos * Frecuencia)) return false;
        Rotar();
        return true;
    }

    /// <summary>Vuelca y cierra lo que falte, y espera a que todos los trozos estén codificados.</summary>
    public Task Cerrar()
    {
        using var _ = _cerrojo.EnterScope();
        // A last chunk that cannot reach the disk (full or gone) is reported only once the chunks
        // already queued are encoded, so none of them is left behind.
        try
        {
            if (_enTrozo > 0) Rotar();
            else CerrarFichero(borrar: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return _cola.ContinueWith(_ => { throw error; }, TaskScheduler.Default);
        }
        // The returned task completes only after every chunk queued so far has been encoded.
        return _cola;
    }

    public void Dispose()
    {
        using var _ = _cerrojo.EnterScope();
        _fichero?.Dispose();
    }

    public static void CodificarPendientes(CarpetaTrozos carpeta, Guid reunion, ICodificador codificador)
    {
        foreach (var (pista, indice, pcm) in Pendientes(carpeta, reunion))
            Codificar(carpeta, reunion, pista, indice, pcm, codificador);
    }

    static List<(Pista Pista, int Indice, string Pcm)> Pendientes(CarpetaTrozos carpeta, Guid reunion)
    {
        var carpetaReunion = carpeta.De(reunion);
        if (!Directory.Exists(carpetaReunion)) return [];

        // Ordinal order keeps the chunks of each track in index order, given the zero-padded file
        // names.
        return [.. Directory.EnumerateFiles(carpetaReunion, $"*{Pcm}")
            .Order(StringComparer.Ordinal)
            .Select(f => (Fichero: f, Nombre: CarpetaTrozos.LeerNombre(Path.GetFileNameWithoutExtension(f) + ".aac")))
            .Where(x => x.Nombre != null)
            .Select(x => (x.Nombre!.Value.Pista, x.Nombre.Value.Indice, x.Fichero))];
    }

    void Ceros(int cuantos)
    {
        while (cuantos > 0)
        {
            // Silence is written in blocks of at most one second, so a long gap never allocates
            // one huge buffer.
            var n = Math.Min(cuantos, Frecuencia);
            Poner(new short[n]);
            cuantos -= n;
        }
    }

    void Poner(ReadOnlySpan<short> muestras)
    {
        while (!muestras.IsEmpty)
        {
            // Writes only up to the end of the current chunk; the rest spills into the next file
            // after rotating.
            var n = (int)Math.Min(muestras.Length, MuestrasTrozo - _enTrozo);
            (_fichero ??= AbrirFichero()).Write(MemoryMarshal.AsBytes(muestras[..n]));
            _enTrozo += n;
            _sinVolcar += n;
            muestras = muestras[n..];
            if (_enTrozo >= MuestrasTrozo) Rotar();
        }

        if (_fichero is null) return;

        // Vuelco cada cinco segundos: una caída pierde lo reciente, no un minuto de reunión.
        _fichero.Flush(_sinVolcar >= Frecuencia * 5);
        // The counter is reset only after a durable flush, so the next one falls five seconds
        // later.
        if (_sinVolcar >= Frecuencia * 5) _sinVolcar = 0;
    }

    FileStream AbrirFichero()
    {
        Directory.CreateDirectory(_carpeta.De(_reunion));
        // Append lets a reopened index keep what an earlier run left in the same file.
        return new FileStream(RutaPcm(_indice), FileMode.Append, FileAccess.Write, FileShare.Read);
    }

    string RutaPcm(int indice) =>
        Path.ChangeExtension(_carpeta.Archivo(_reunion, Pista, indice), Pcm);

    void Rotar()
    {
        CerrarFichero(borrar: false);
        // The index is captured before the increment, because the continuation runs after later
        // chunks have started.
        var indice = _indice++;
        _enTrozo = 0;

        // La codificación llega después de la del trozo anterior, que es la que marca el orden.
        var pcm = RutaPcm(indice);
        // Each encode runs only after the previous one has finished, even when that one threw, so
        // chunks reach TrozoListo in index order.
        _cola = _cola.ContinueWith(_ =>
        {
            if (Codificar(_carpeta, _reunion, Pista, indice, pcm, _codificador) is {} trozo)
                TrozoListo?.Invoke(trozo);
        }, TaskScheduler.Default);
    }

    void CerrarFichero(bool borrar)
    {
        if (_fichero is null) return;
        var nombre = _fichero.Name;
        // Released even when the flush fails (disk full), so the file is not left open.
        try { _fichero.Flush(true); }
        finally { _fichero.Dispose(); _fichero = null; _sinVolcar = 0; }
        // Deletion needs both the flag and a zero length, so a file with audio is never lost.
        if (borrar && new FileInfo(nombre).Length == 0) File.Delete(nombre);
    }

    static Trozo? Codificar(CarpetaTrozos carpeta, Guid reunion, Pista pista, int indice, string pcm, ICodificador codificador)
    {
        var aac = carpeta.Archivo(reunion, pista, indice);
        var cod = Path.ChangeExtension(aac, ".cod");
        try
        {
            if (new FileInfo(pcm).Length < 2)
            {
                // Menos de una muestra de 16 bits no suena a nada: no se manda a codificar para un AAC de diez bytes.
                File.Delete(pcm);
                return null;
            }

            codificador.Codificar(pcm, cod, Frecuencia);

            // The encoder's output is checked before it replaces the final file; with no frames
            // the .pcm stays for a later retry.
            var (tramas, frecuencia, _) = Adts.Leer(File.ReadAllBytes(cod));
            if (tramas == 0) throw new InvalidDataException("AAC sin tramas");

            // Writing to .cod and moving it only once it is valid means a half-written AAC never
            // sits under the final name.
            File.Move(cod, aac, true);
            File.Delete(pcm);
            return new Trozo(reunion, pista, indice, Adts.Segundos(tramas, frecuencia), aac);
        }
        catch (Exception e)
        {
            Registro.Escribir($"codificar {Pistas.Nombre(pista)}-{indice:D4}: {e.GetType().Name} {e.HResult:X8}");
            // The .pcm is kept on failure, so CodificarPendientes can retry it later.
            if (File.Exists(cod)) File.Delete(cod);
            return null;
        }
    }
}
