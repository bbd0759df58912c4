using NAudio.MediaFoundation;
using NAudio.Wave;
using JalsaTor.Nucleo;

namespace JalsaTor.Captura;

/// <summary>
/// Decodifica AAC (.m4a) con Media Foundation a PCM16 mono 48 kHz: es el espejo de
/// <see cref="CodificadorAac"/>. Media Foundation decodifica cualquier perfil AAC que
/// sepa leer, y de paso lee ADTS (.aac) tanto como M4A (.mp4) de cualquier app de voz;
/// por eso el generador de datos sirve para modelos o audios que anden por internet.
/// </summary>
public sealed class DecodificadorAac : IDecodificadorAac
{
    // MediaFoundationReader pide el arranque del subsistema una sola vez por proceso.
    static DecodificadorAac() => MediaFoundationApi.Startup();

    public short[] Decodificar(string aac)
    {
        // Target format for every output: 48 kHz, 16-bit, one channel, so 96,000 bytes per second.
        var destino = new WaveFormat(AudioDeLaReunion.Frecuencia, 16, 1);
        using var lector = new MediaFoundationReader(aac);
        using var pcm = new MemoryStream();
        var tampon = new byte[64 * 1024];

        // When the file is already 48 kHz mono 16-bit, bytes are copied straight through and the
        // resampler is skipped.
        if (lector.WaveFormat.Equals(destino))
        {
            int n;
            while ((n = lector.Read(tampon, 0, tampon.Length)) > 0)
                pcm.Write(tampon, 0, n);
        }
        else
        {
            // Reader y remuestreador para audios que no vengan a 48 kHz mono, que
            // modelos y audios de internet haberlos, haylos.
            using var remuestreador = new MediaFoundationResampler(lector, destino) { ResamplerQuality = 60 };
            int n;
            // Reads until the resampler returns 0; partial reads are written with their real
            // length n.
            while ((n = remuestreador.Read(tampon)) > 0)
                pcm.Write(tampon, 0, n);
        }

        // Stream devuelve el buffer interno sin copiar; solo sus bytes sirven.
        var salida = pcm.GetBuffer();
        // Two bytes per 16-bit sample; a trailing odd byte is dropped, so 9 bytes give 4 samples.
        var muestras = new short[pcm.Length / 2];
        Buffer.BlockCopy(salida, 0, muestras, 0, muestras.Length * 2);
        return muestras;
    }
}
