using JalsaTor.Nucleo;

namespace JalsaTor.Pruebas;

/// <summary>Una carpeta temporal por prueba, y ADTS de prueba.</summary>
public sealed class Temporal : IDisposable
{
    public string Ruta { get; } = Directory.CreateTempSubdirectory("jalsator-").FullName;

    /// <summary>El diario y lo demás de Carpetas, fuera del perfil de verdad.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Raiz() => Carpetas.Fijar(Directory.CreateTempSubdirectory("jalsator-raiz-").FullName);

    public void Dispose()
    {
        try { Directory.Delete(Ruta, true); } catch (IOException) { }
    }

    /// <summary>Tramas ADTS de AAC-LC mono a 48 kHz (1024 muestras cada una), de cuerpo vacío.</summary>
    public static byte[] Tramas(int cuantas)
    {
        const int largo = 7 + 10;
        var trama = new byte[largo];
        trama[0] = 0xFF; trama[1] = 0xF1;                 // sin CRC
        trama[2] = (1 << 6) | (3 << 2);                   // AAC-LC, 48 kHz
        trama[3] = (1 << 6) | ((largo >> 11) & 0x03);     // mono
        trama[4] = (byte)(largo >> 3);
        trama[5] = (byte)(((largo & 0x07) << 5) | 0x1F);
        trama[6] = 0xFC;
        return [.. Enumerable.Repeat(trama, cuantas).SelectMany(t => t)];
    }

    /// <summary>Un archivo de audio hecho con ffmpeg: un tono en estéreo, o bytes que no son audio.</summary>
    public string Audio(string nombre, double segundos)
    {
        var ruta = Path.Combine(Ruta, nombre);
        var proceso = System.Diagnostics.Process.Start("ffmpeg", ["-v", "error", "-y", "-f", "lavfi", "-i",
            $"sine=frequency=300:sample_rate=44100:duration={segundos.ToString(System.Globalization.CultureInfo.InvariantCulture)}", "-ac", "2", ruta]);
        proceso.WaitForExit();
        return ruta;
    }

    /// <summary>Deja un trozo de <paramref name="segundos"/> (en tramas enteras) en la carpeta.</summary>
    public static Trozo Trozo(CarpetaTrozos carpeta, Guid id, Pista pista, int indice, double segundos)
    {
        var archivo = carpeta.Archivo(id, pista, indice);
        Directory.CreateDirectory(Path.GetDirectoryName(archivo)!);
        File.WriteAllBytes(archivo, Tramas((int)(segundos * 48000 / 1024)));
        return carpeta.Trozos(id).Single(t => t.Pista == pista && t.Indice == indice);
    }
}
