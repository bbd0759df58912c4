// STAND-IN: un aparato de captura (el micrófono o las salidas de WASAPI, en 001), que aquí no
// hay. Entre Empezar y Parar da bloques de 10 ms desde su propio hilo, como un aparato: primero
// el audio que se le da (un tono que hace) y luego silencio. Como un aparato, no
// guarda más de 200 ms: si quien lo escucha se atasca más, lo de entre medias se pierde. Con ritmo > 1 da el
// audio más deprisa, para que una prueba no tenga que esperar un minuto por trozo.
using System.Diagnostics;
using JalsaTor.Nucleo;

namespace JalsaTor.Simulada;

public sealed class FuenteSimulada(float[] intercalado, int canales, int frecuencia, double ritmo = 1) : IFuenteAudio
{
    private Thread? _hilo;
    private volatile bool _parar;

    public event BloqueAudio? Bloque;

    /// <summary>Un tono de <paramref name="hz"/> que dura <paramref name="segundos"/>, igual en cada canal.</summary>
    public static FuenteSimulada Tono(double hz, double amplitud, double segundos, int frecuencia = 48_000, int canales = 2, double ritmo = 1)
    {
        var muestras = new float[(int)(segundos * frecuencia) * canales];
        for (var i = 0; i < muestras.Length; i++)
            muestras[i] = (float)(amplitud * Math.Sin(2 * Math.PI * hz * (i / canales) / frecuencia));
        return new FuenteSimulada(muestras, canales, frecuencia, ritmo);
    }

    public void Empezar()
    {
        _parar = false;
        _hilo = new Thread(Dar) { IsBackground = true, Name = "fuente simulada" };
        _hilo.Start();
    }

    public void Parar()
    {
        _parar = true;
        _hilo?.Join();
        _hilo = null;
    }

    public void Dispose() => Parar();

    private void Dar()
    {
        var bloque = frecuencia / 100 * canales;
        var silencio = new float[bloque];
        var reloj = Stopwatch.StartNew();
        for (long dados = 0; !_parar; dados++)
        {
            dados = Math.Max(dados, (long)(reloj.Elapsed.TotalMilliseconds * ritmo / 10) - 20);
            var desde = (int)Math.Min(dados * bloque, intercalado.Length);
            var hasta = Math.Min(desde + bloque, intercalado.Length);
            Bloque?.Invoke(hasta > desde ? intercalado.AsSpan(desde, hasta - desde) : silencio, canales, frecuencia);
            var espera = (dados + 1) * 10 / ritmo - reloj.Elapsed.TotalMilliseconds;
            if (espera > 0) Thread.Sleep(TimeSpan.FromMilliseconds(espera));
        }
    }
}
