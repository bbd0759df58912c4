namespace JalsaTor.Nucleo;

/// <summary>Metida de un archivo de audio ya hecho en una reunión</summary>
/// <remarks>
/// El audio pasa por el mismo conversor que el de una grabación (48 kHz, un
/// canal), así que los trozos son como los de uso normal.
/// </remarks>
public static class Importacion
{
    /// <summary>Mínimo de segundos de audio para añadirlo a la reunión</summary>
    public const double MinimoSegundos = 1;

    /// <summary>Mete un archivo de audio en la pista del sistema de una reunión</summary>
    /// <returns>Los segundos de audio escritos</returns>
    public static async Task<double> Escribir(Guid reunion, string ruta,
                                              CarpetaTrozos carpeta, ICodificador codificador,
                                              ILectorArchivo lector, Action<Trozo> trozoListo,
                                              IProgress<double>? progreso = null,
                                              CancellationToken ct = default)
    {
        // A duration of zero or less, or none, leaves total null, and then no intermediate
        // progress is reported.
        double? total = lector.Duracion(ruta) is > 0 and var d ? d : null;
        var pista = new PistaEnDisco(reunion, Pista.Sistema, carpeta, codificador, 0.5);
        try
        {
            pista.TrozoListo += trozoListo;
            var conversor = new ConversorPista(PistaEnDisco.Frecuencia);
            long muestras = 0;
            int ultimo = -1;
            lector.Leer(ruta, (datos, canales, frecuencia) =>
            {
                // Cancelling throws inside the read callback, so the finally block still disposes
                // the track.
                ct.ThrowIfCancellationRequested();
                var mono = conversor.Procesar(datos, new(frecuencia, canales), out _);
                if (mono.Length == 0) return;
                muestras += mono.Length;
                // Time comes from samples written at 48 kHz: 96 000 samples stamp 2.0 s.
                pista.Escribir(mono, (double)muestras / PistaEnDisco.Frecuencia);
                if (total is { } t && progreso is not null)
                {
                    // Progress is capped at 99% until the track is closed, then 100% is reported;
                    // it is only sent when the whole percent changes.
                    int porcentaje = (int)Math.Min(99, muestras / (PistaEnDisco.Frecuencia * t) * 100);
                    if (porcentaje != ultimo) progreso.Report((ultimo = porcentaje) / 100d);
                }
            }, ct);
            await pista.Cerrar();
            progreso?.Report(1);
            return (double)muestras / PistaEnDisco.Frecuencia;
        }
        finally
        {
            pista.Dispose();
        }
    }
}
