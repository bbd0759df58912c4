using NAudio.MediaFoundation;
using NAudio.Wave;
using JalsaTor.Nucleo;

namespace JalsaTor.Captura;

/// <summary>
/// Codifica PCM16 mono 48 kHz a AAC-LC en M4A con Media Foundation (Windows Media
/// Foundation): el equivalente de rs_aac en la app móvil, pero sin libfdk-aac, como
/// <see cref="CodificadorAac"/>. M4A es el contenedor que leen en todos lados hasta
/// Volume, el sintetizador, y al revés de Apple, Windows trae el codificador AAC gratis
/// a partir de Windows 7. En Windows N/KN sin el paquete de medios no está.
/// </summary>
public sealed class CodificadorM4a : ICodificadorM4a
{
    /// <summary>
    /// 96,000 bits per second is 12,000 bytes of AAC per second of audio.
    /// </summary>
    private const int Bitrate = 96_000;   // bits/seg; AAC-LC mono, perfecto para voz 48 kHz

    // MediaFoundationEncoder pide el arranque del subsistema una sola vez por proceso.
    static CodificadorM4a() => MediaFoundationApi.Startup();

    public void Codificar(string pcm, string m4a, int frecuencia)
    {
        var formato = new WaveFormat(frecuencia, 16, 1);
        // A null media type means no AAC encoder accepts this format and bitrate, so it fails
        // before any file is opened or written.
        using var tipoSalida = MediaFoundationEncoder.SelectMediaType(
            AudioSubtypes.MFAudioFormat_AAC, formato, Bitrate)
            ?? throw new InvalidOperationException("Este Windows no tiene codificador AAC");
        using var fuente = File.OpenRead(pcm);
        // The input is headerless PCM, so its format must be given here: 16-bit mono at the
        // caller's rate.
        using var entrada = new RawSourceWaveStream(fuente, formato);
        using var codificador = new MediaFoundationEncoder(tipoSalida);

        // Any previous output at this path is removed before encoding.
        File.Delete(m4a);
        codificador.Encode(m4a, entrada);
    }
}
