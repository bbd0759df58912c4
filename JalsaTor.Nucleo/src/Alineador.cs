namespace JalsaTor.Nucleo;

/// <summary>
/// Dónde va una pista en el reloj de la reunión: cuenta lo escrito y dice cuántos ceros faltan
/// cuando se queda atrás más de la holgura. Lo que llega adelantado no se tira.
/// </summary>
internal sealed class Alineador(int frecuencia, double holgura)
{
    private long _escritas;

    /// <summary>Lo que ya había en disco.</summary>
    public void Empezar(double segundos) => _escritas = (long)Math.Round(segundos * frecuencia);

    public double Segundos => (double)_escritas / frecuencia;

    /// <summary>Los ceros que van antes de <paramref name="muestras"/> que acaban a la <paramref name="hora"/>.</summary>
    public int CerosAntes(double hora, int muestras)
    {
        var ceros = Falta(hora, muestras);
        _escritas += ceros + muestras;
        return ceros;
    }

    /// <summary>Los ceros que llevan la pista hasta la <paramref name="hora"/>, sin pasarse.</summary>
    public int Relleno(double hora)
    {
        var ceros = Falta(hora, 0);
        _escritas += ceros;
        return ceros;
    }

    private int Falta(double hora, int muestras)
    {
        var falta = (long)Math.Round(hora * frecuencia) - (_escritas + muestras);
        return falta > holgura * frecuencia ? (int)falta : 0;
    }
}
