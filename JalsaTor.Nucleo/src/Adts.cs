using System.IO;

namespace JalsaTor.Nucleo;

/// <summary>Las tramas de un AAC en ADTS: cuántas hay, a qué frecuencia y con cuántos canales.</summary>
internal static class Adts
{
    private static readonly int[] Frecuencias = [96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350];

    /// <summary>Muestras por bloque de AAC-LC.</summary>
    private const int MuestrasTrama = 1024;

    public static (int Tramas, int Frecuencia, int Canales) Leer(byte[] aac) => Leer(new MemoryStream(aac, false));

    /// <summary>Solo las cabeceras: lo que no es una trama entera acaba la cuenta.</summary>
    public static (int Tramas, int Frecuencia, int Canales) Leer(Stream aac)
    {
        var cabecera = new byte[7];
        int tramas = 0, frecuencia = 0, canales = 0;
        while (aac.ReadAtLeast(cabecera, 7, false) == 7
               && cabecera[0] == 0xFF && (cabecera[1] & 0xF6) == 0xF0)
        {
            var indice = (cabecera[2] >> 2) & 0x0F;
            var largo = ((cabecera[3] & 0x03) << 11) | (cabecera[4] << 3) | (cabecera[5] >> 5);
            if (indice >= Frecuencias.Length || largo < 7 || aac.Position - 7 + largo > aac.Length) break;
            frecuencia = Frecuencias[indice];
            canales = ((cabecera[2] & 0x01) << 2) | (cabecera[3] >> 6);
            tramas += (cabecera[6] & 0x03) + 1;
            aac.Seek(largo - 7, SeekOrigin.Current);
        }
        return (tramas, frecuencia, canales);
    }

    public static double Segundos(int tramas, int frecuencia)
        => frecuencia == 0 ? 0 : (double)tramas * MuestrasTrama / frecuencia;
}
