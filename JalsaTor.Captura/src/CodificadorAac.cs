using NAudio.MediaFoundation;
using NAudio.Wave;
using JalsaTor.Nucleo;

namespace JalsaTor.Captura;

/// <summary>
/// Codifica PCM16 mono 48 kHz a AAC-LC en ADTS (.aac) con Media Foundation (Windows
/// Media Foundation): es el equivalente de rs_aac en la app móvil, pero sin libfdk-aac.
/// Windows trae el codificador AAC gratis a partir de Windows 7, y Media Foundation
/// escribe ADTS sin más que darle la extensión .aac; la decodificación en volume es
/// con symphonia y cualquier AAC en ADTS vale. El codificador de Apple no es buen
/// candidato: con la app de iPhone tendría los mismos problemas que libfdk-aac.
/// </summary>
public sealed class CodificadorAac : ICodificador
{
    private const int Bitrate = 96_000;   // bits/seg; AAC-LC mono, perfecto para voz 48 kHz

    // MediaFoundationEncoder pide el arranque del subsistema una sola vez por proceso.
    static CodificadorAac() => MediaFoundationApi.Startup();

    public void Codificar(string pcm, string aac, int frecuencia)
    {
        var formato = new WaveFormat(frecuencia, 16, 1);
        using var tipoSalida = MediaFoundationEncoder.SelectMediaType(
            AudioSubtypes.MFAudioFormat_AAC, formato, Bitrate)
            ?? throw new InvalidOperationException("Este Windows no tiene codificador AAC");
        using var fuente = File.OpenRead(pcm);
        using var entrada = new RawSourceWaveStream(fuente, formato);
        using var codificador = new MediaFoundationEncoder(tipoSalida);

        // El formateador de Media Foundation solo escribe ADTS si la extensión es .aac.
        var destino = aac + ".aac";
        // Clears a leftover temporary file from an earlier run before encoding.
        File.Delete(destino);
        codificador.Encode(destino, entrada);
        // Moves the temporary .aac file onto the requested name, replacing any file already there.
        File.Move(destino, aac, overwrite: true);
    }

    /// <summary>Si la máquina tiene codificador AAC: en Windows N/KN sin el paquete de medios no.</summary>
    public static bool Disponible()
    {
        // Any exception while probing the encoder counts as unavailable instead of propagating.
        try
        {
            using var tipo = MediaFoundationEncoder.SelectMediaType(
                AudioSubtypes.MFAudioFormat_AAC, new WaveFormat(PistaEnDisco.Frecuencia, 16, 1), Bitrate);
            // Null from the selector means no AAC encoder for 48 kHz mono at this bitrate.
            return tipo is not null;
        }
        catch (Exception) { return false; }
    }
}
