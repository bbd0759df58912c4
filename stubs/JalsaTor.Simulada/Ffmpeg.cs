// STAND-IN: los códecs y el lector de archivos de Media Foundation (CodificadorAac,
// DecodificadorAac, CodificadorM4a y LectorArchivo de 001), que solo hay en Windows. Aquí el
// trabajo lo hacen ffmpeg y ffprobe, del paquete ffmpeg de Debian.
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using JalsaTor.Nucleo;

namespace JalsaTor.Simulada;

/// <summary>PCM16 mono a ADTS AAC-LC, como el de 001.</summary>
public sealed class CodificadorAac : ICodificador
{
    public void Codificar(string pcm, string aac, int frecuencia)
        => Ffmpeg.Correr("ffmpeg", ["-y", "-f", "s16le", "-ar", $"{frecuencia}", "-ac", "1", "-i", pcm, "-c:a", "aac", "-b:a", "96k", "-f", "adts", aac]);
}

/// <summary>Un trozo (ADTS) a PCM16 mono a 48 kHz.</summary>
public sealed class DecodificadorAac : IDecodificadorAac
{
    public short[] Decodificar(string aac)
        => MemoryMarshal.Cast<byte, short>(Ffmpeg.Correr("ffmpeg", ["-i", aac, "-f", "s16le", "-ac", "1", "-ar", "48000", "-"])).ToArray();
}

/// <summary>PCM16 mono a un .m4a AAC-LC.</summary>
public sealed class CodificadorM4a : ICodificadorM4a
{
    public void Codificar(string pcm, string m4a, int frecuencia)
        => Ffmpeg.Correr("ffmpeg", ["-y", "-f", "s16le", "-ar", $"{frecuencia}", "-ac", "1", "-i", pcm, "-c:a", "aac", "-b:a", "96k", "-f", "ipod", m4a]);
}

/// <summary>Un archivo de audio o de vídeo, en su propio formato, por bloques de medio segundo.</summary>
public sealed class LectorArchivo : ILectorArchivo
{
    public double? Duracion(string ruta)
    {
        var texto = Ffmpeg.Texto("ffprobe", ["-show_entries", "format=duration", "-of", "csv=p=0", ruta]);
        return double.TryParse(texto, CultureInfo.InvariantCulture, out var s) && s > 0 ? s : null;
    }

    public void Leer(string ruta, BloqueAudio bloque, CancellationToken ct)
    {
        var formato = Ffmpeg.Texto("ffprobe", ["-select_streams", "a:0", "-show_entries", "stream=sample_rate,channels", "-of", "csv=p=0", ruta]).Split(',');
        if (formato.Length < 2) throw new InvalidDataException("sin audio");
        int frecuencia = int.Parse(formato[0], CultureInfo.InvariantCulture), canales = int.Parse(formato[1], CultureInfo.InvariantCulture);
        var muestras = MemoryMarshal.Cast<byte, float>(Ffmpeg.Correr("ffmpeg", ["-i", ruta, "-vn", "-f", "f32le", "-"])).ToArray();
        var paso = frecuencia / 2 * canales;
        for (var i = 0; i < muestras.Length; i += paso)
        {
            ct.ThrowIfCancellationRequested();
            bloque(muestras.AsSpan(i, Math.Min(paso, muestras.Length - i)), canales, frecuencia);
        }
    }
}

internal static class Ffmpeg
{
    /// <summary>Lo que la orden deja en su salida; si falla, InvalidDataException.</summary>
    public static byte[] Correr(string orden, IEnumerable<string> argumentos)
    {
        var inicio = new ProcessStartInfo(orden) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in (string[])["-v", "error", .. argumentos]) inicio.ArgumentList.Add(a);
        using var proceso = Process.Start(inicio)!;
        var errores = proceso.StandardError.ReadToEndAsync();
        using var salida = new MemoryStream();
        proceso.StandardOutput.BaseStream.CopyTo(salida);
        proceso.WaitForExit();
        if (proceso.ExitCode != 0) throw new InvalidDataException($"{orden}: {errores.Result.Trim()}");
        return salida.ToArray();
    }

    public static string Texto(string orden, IEnumerable<string> argumentos)
        => System.Text.Encoding.UTF8.GetString(Correr(orden, argumentos)).Trim();
}
