using System.Runtime.InteropServices;

namespace JalsaTor.Nucleo;

/// Baja el audio de una reunión: los trozos se piden uno a uno a la URL que devolvió
/// el servidor, se decodifican y se suman pista a pista en un PCM único, que se
/// codifica a M4A. Se trabaja siempre por trozos, en un directorio temporal que
/// desaparece al final.
public static class AudioDeLaReunion
{
    /// Frecuencia de muestreo de todos los trozos.
    public const int Frecuencia = 48000;

    /// Largo, en segundos, de un trozo que falta y se rellena con silencio.
    public const int SegundosPorTrozo = 60;
    /// <summary>
    /// 48000 × 60 gives 2,880,000 samples for each missing chunk, written as 5,760,000 bytes of
    /// zeros.
    /// </summary>
    public const int MuestrasPorTrozo = Frecuencia * SegundosPorTrozo;

    /// <summary>
    /// Chunks are fetched in index order whatever order the list has. Each one is written to disk
    /// before the next is requested, so only one chunk's bytes are held in memory at a time.
    /// </summary>
    public static async Task<List<TrozoBajado>> Bajar(HttpClient http,
        IReadOnlyList<TrozoDescarga> trozos, string pista, string carpeta,
        Action? hecho = null, CancellationToken ct = default)
    {
        var bajados = new List<TrozoBajado>();
        foreach (var trozo in trozos.OrderBy(t => t.Indice))
        {
            // Cancellation is checked before each request, so a cancel stops the download between
            // chunks.
            ct.ThrowIfCancellationRequested();
            // La URL viene del propio servidor, pero algo que no sea https se
            // rechaza aquí, antes de pedirla.
            if (trozo.Url.Scheme != Uri.UriSchemeHttps)
                throw new ErrorNube(TipoError.Servidor, "url", 0);
            byte[] datos;
            try
            {
                // The response is disposed when the try block ends, whatever the outcome.
                using var r = await http.GetAsync(trozo.Url, ct);
                // Un trozo que ya no está no es un percance de red, y se dice así.
                if (r.StatusCode == System.Net.HttpStatusCode.NotFound)
                    throw new ErrorNube(TipoError.Estado, "estado", 404);
                if (r.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    Registro.Escribir($"audio: descarga {(int)r.StatusCode}");
                    throw new ErrorNube(TipoError.Servidor, "descarga", (int)r.StatusCode);
                }
                datos = await r.Content.ReadAsByteArrayAsync(ct);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException
                                       || (ex is TaskCanceledException && !ct.IsCancellationRequested))
            {
                throw new ErrorNube(TipoError.SinRed);
            }
            // El nombre lleva el índice: así el orden en que llegaron no cuenta.
            var archivo = Path.Combine(carpeta, $"{pista}-{trozo.Indice:D4}.aac");
            try { await File.WriteAllBytesAsync(archivo, datos, ct); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new ErrorNube(TipoError.Servidor, "disco", 0);
            }
            bajados.Add(new TrozoBajado(trozo.Indice, trozo.Segundos, archivo));
            // Called once per chunk saved, after it is on disk. Download progress is counted from
            // these calls.
            hecho?.Invoke();
        }
        return bajados;
    }

    /// Suma dos pistas muestra a muestra, saturando en vez de dar la vuelta cuando se
    /// pasan de tope (una voz por encima de la otra no puede salir al revés).
    public static short[] Sumar(short[] a, short[] b)
    {
        // A null track counts as empty, so the result simply has the length of the other track.
        a ??= Array.Empty<short>(); b ??= Array.Empty<short>();
        var total = Math.Max(a.Length, b.Length);
        var salida = new short[total];
        for (int i = 0; i < total; i++)
        {
            int x = i < a.Length ? a[i] : 0;
            int y = i < b.Length ? b[i] : 0;
            // The sum is done in int so it cannot overflow first. For example, 30000 + 10000 =
            // 40000, which is clamped to 32767.
            salida[i] = (short)Math.Clamp(x + y, short.MinValue, short.MaxValue);
        }
        return salida;
    }

    /// Escribe cada pista en su propio PCM, trozo a trozo y con silencio donde falte
    /// alguno, y luego suma las dos en el PCM de destino. Devuelve cuántos trozos
    /// tenían algo y se sumaron.
    public static int Mezclar(IReadOnlyList<TrozoBajado> mic, IReadOnlyList<TrozoBajado> sistema,
        string pcm, IDecodificadorAac decodificador, Action<string>? registrar = null,
        CancellationToken ct = default)
    {
        // Cada pista va a su PROPIO PCM y, solo cuando las dos están escritas, se
        // suman en un tercero.
        var pcmMic = pcm + ".mic";
        var pcmSistema = pcm + ".sistema";
        // The per-track files are deleted even when decoding or summing throws. The mixed file is
        // kept.
        try
        {
            var oyen = Seguida(mic, pcmMic, "mic", decodificador, registrar, ct)
                     + Seguida(sistema, pcmSistema, "sistema", decodificador, registrar, ct);
            SumarArchivos(pcmMic, pcmSistema, pcm, ct);
            return oyen;
        }
        finally { File.Delete(pcmMic); File.Delete(pcmSistema); }
    }

    /// Escribe una pista entera, seguida, en su PCM: un trozo que falta entre medias
    /// se pone a cero, y cada trozo ocupa las muestras de sus segundos (como mucho
    /// diez minutos), rellenando con ceros lo que no llegue y cortando lo que sobre.
    /// Un trozo sin segundos ocupa lo que traiga. Devuelve cuántos trozos se cargaron.
    private static int Seguida(IReadOnlyList<TrozoBajado> trozos, string archivo, string pista,
        IDecodificadorAac decodificador, Action<string>? registrar, CancellationToken ct)
    {
        int oyen = 0, siguiente = 0;
        using var salida = new FileStream(archivo, FileMode.Create, FileAccess.Write);
        foreach (var t in trozos.OrderBy(t => t.Indice))
        {
            ct.ThrowIfCancellationRequested();
            // Every index skipped before this chunk gets a full 60-second block of silence. For
            // example, chunks 0 and 3 leave two blocks of zeros for 1 and 2.
            while (siguiente < t.Indice) { Escribir(salida, null, MuestrasPorTrozo); siguiente++; }
            // Setting this from the chunk's own index means a repeated index adds no extra
            // silence.
            siguiente = t.Indice + 1;
            var muestras = Cargar(t, pista, decodificador, registrar);
            if (muestras != null) oyen++;
            // Seconds are clamped to 0–600 before scaling. For example, 2.5 s gives 120,000
            // samples. A value of 0 or less falls back to the decoded length, and to nothing when
            // the chunk failed to load.
            var largo = (int)Math.Round(Math.Clamp(t.Segundos, 0, 600) * Frecuencia);
            // A chunk that failed to load still takes its time slot as silence, which keeps later
            // chunks aligned.
            Escribir(salida, muestras, largo > 0 ? largo : muestras?.Length ?? 0);
        }
        return oyen;
    }

    private static void Escribir(Stream salida, short[]? muestras, int largo)
    {
        // The buffer starts zeroed. Whatever the samples do not cover stays silent, and any
        // samples beyond the length are left out.
        var bytes = new byte[largo * 2];
        if (muestras != null) Buffer.BlockCopy(muestras, 0, bytes, 0, Math.Min(muestras.Length, largo) * 2);
        salida.Write(bytes);
    }

    /// Suma las dos pistas por bloques, con el largo de la más larga.
    private static void SumarArchivos(string a, string b, string destino, CancellationToken ct)
    {
        using var pa = new FileStream(a, FileMode.Open, FileAccess.Read);
        using var pb = new FileStream(b, FileMode.Open, FileAccess.Read);
        using var salida = new FileStream(destino, FileMode.Create, FileAccess.Write);
        // 960000 bytes is 480,000 samples, which is ten seconds at 48000 per second. The size is
        // even, so a block never splits a sample.
        const int bytes = 960000;
        var va = new byte[bytes]; var vb = new byte[bytes];
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // Bloque a bloque con lo que cabe: un archivo corto (su pista no duraba)
            // rellena con ceros el resto, y cuando los dos se acaban se termina.
            int na = pa.ReadAtLeast(va, bytes, false), nb = pb.ReadAtLeast(vb, bytes, false);
            // The loop ends only when both files are exhausted, so the output is as long as the
            // longer track.
            if (na == 0 && nb == 0) break;
            // A trailing odd byte, if there is one, is dropped by the integer division.
            var x = new short[na / 2]; var y = new short[nb / 2];
            Buffer.BlockCopy(va, 0, x, 0, x.Length * 2);
            Buffer.BlockCopy(vb, 0, y, 0, y.Length * 2);
            var suma = Sumar(x, y);
            var salidaBytes = new byte[suma.Length * 2];
            Buffer.BlockCopy(suma, 0, salidaBytes, 0, salidaBytes.Length);
            salida.Write(salidaBytes);
        }
    }

    /// Las muestras de un trozo si se puede decodificar y trae algo; si no, se avisa
    /// y vale null: un archivo suelto no rompe la reunión entera.
    private static short[]? Cargar(TrozoBajado t, string pista, IDecodificadorAac decodificador,
        Action<string>? registrar)
    {
        try
        {
            // Un archivo sin bytes también cuenta como vacío.
            if (!File.Exists(t.Archivo) || new FileInfo(t.Archivo).Length == 0)
                throw new InvalidDataException("vacío");
            var muestras = decodificador.Decodificar(t.Archivo);
            // A decode that returns no samples is treated like a broken file, so it does not count
            // as heard.
            if (muestras.Length == 0) throw new InvalidDataException("sin audio");
            return muestras;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException
                                   or InvalidOperationException or COMException)
        {
            // Only the exception type name is logged, not its message.
            registrar?.Invoke($"audio descargado: trozo {t.Indice} de la pista {pista} roto o vacío, se deja en silencio ({ex.GetType().Name})");
            return null;
        }
    }

    public static async Task Descargar(HttpClient http, AudioServidor audio, string destino,
        IDecodificadorAac decodificador, ICodificadorM4a codificador,
        IProgress<double>? progreso = null, CancellationToken ct = default)
    {
        var total = audio.Mic.Count + audio.Sistema.Count;
        // With no chunks at all the state is reported as an error before any folder is created.
        if (total == 0) throw new ErrorNube(TipoError.Estado, "estado", 0);
        // El temporal va en la carpeta de cada cuenta y con nombre propio: así dos
        // descargas no se pisan los trozos bajados.
        var carpeta = Path.Combine(Path.GetTempPath(), "jalsator-audio", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(carpeta);
        try
        {
            int bajados = 0;
            // Both tracks share one counter, and download takes the first 70% of progress. For
            // example, 5 of 10 chunks reports 0.35.
            var mic = await Bajar(http, audio.Mic, "mic", carpeta,
                hecho: () => progreso?.Report(0.7 * Math.Min(1, ++bajados / (double)total)), ct: ct);
            var sistema = await Bajar(http, audio.Sistema, "sistema", carpeta,
                hecho: () => progreso?.Report(0.7 * Math.Min(1, ++bajados / (double)total)), ct: ct);
            var pcm = Path.Combine(carpeta, "mezcla.pcm");
            // Decoding and mixing run on the thread pool so the caller's thread is not blocked.
            var sumados = await Task.Run(() => Mezclar(mic, sistema, pcm, decodificador,
                Registro.Escribir, ct), ct);
            // Sin ningún trozo con audio no se entrega un M4A silencioso.
            if (sumados == 0) throw new ErrorNube(TipoError.Servidor, "audio");
            progreso?.Report(0.85);
            var m4a = Path.Combine(carpeta, "mezcla.m4a");
            await Task.Run(() => codificador.Codificar(pcm, m4a, Frecuencia), ct);
            // The finished file is moved to the destination only after encoding succeeds,
            // replacing any file already there.
            File.Move(m4a, destino, overwrite: true);
            progreso?.Report(1);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or InvalidOperationException or COMException)
        {
            // El M4A no se abre o no se escribe (disco, permisos o la biblioteca de
            // audio): se dice en la ventana en vez de morir con el programa.
            Registro.Escribir("audio descargado: " + ex.GetType().Name);
            throw new ErrorNube(TipoError.Servidor, "audio");
        }
        finally
        {
            // A folder that cannot be deleted is left behind rather than hiding the original
            // error.
            try { Directory.Delete(carpeta, recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* queda en el temporal */ }
        }
    }
}

/// Un trozo ya bajado al disco: su índice, los segundos que le tocan y dónde está.
public sealed record TrozoBajado(int Indice, double Segundos, string Archivo);
