using NAudio.MediaFoundation;
using NAudio.Wave;
using JalsaTor.Nucleo;

namespace JalsaTor.Captura;

/// <summary>
/// Lee el audio de un archivo con Media Foundation, el mismo códec que ya usa Windows para
/// reproducir y que cubre los formatos de uso común, incluidos los de vídeo.
/// </summary>
public sealed class LectorArchivo : ILectorArchivo
{
    public static readonly string[] Extensiones =
        [".mp3", ".m4a", ".wav", ".wma", ".aac", ".flac", ".mp4", ".mov", ".m4v", ".wmv", ".3gp", ".avi",
         ".mkv", ".webm", ".ogg", ".opus", ".amr"];

    static LectorArchivo()
    {
        // Media Foundation must be started once before any reader is created; the static
        // constructor guarantees this.
        MediaFoundationApi.Startup();
    }

    /// <summary>
    /// Duración en segundos, o null si el formato no declara ninguna.
    /// </summary>
    public double? Duracion(string ruta)
    {
        using var lector = new MediaFoundationReader(ruta);
        var total = lector.TotalTime.TotalSeconds;
        // Zero or negative is treated as unknown duration.
        return total > 0 ? total : null;
    }

    /// Lee y procesa el audio.
    public void Leer(string ruta, BloqueAudio bloque, CancellationToken ct)
    {
        using var lector = new MediaFoundationReader(ruta);
        ISampleProvider muestras = lector.ToSampleProvider();

        var formato = muestras.WaveFormat;
        // Half a second per block: 48000 Hz stereo gives 24000 × 2 = 48000 floats. Max(1, …)
        // avoids a zero-length buffer below 2 Hz.
        var buffer = new float[Math.Max(1, formato.SampleRate / 2) * formato.Channels];
        int leidas;
        while ((leidas = muestras.Read(buffer)) > 0)
        {
            // Cancellation is checked after each read, so it takes effect at most one block late.
            ct.ThrowIfCancellationRequested();
            // Only whole frames are passed on: 7 samples in stereo are trimmed to 6.
            bloque(new ReadOnlySpan<float>(buffer, 0, leidas - (leidas % formato.Channels)),
                formato.Channels, formato.SampleRate);
        }
    }
}
