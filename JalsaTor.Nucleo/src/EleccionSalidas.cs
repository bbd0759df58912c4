namespace JalsaTor.Nucleo;

/// <summary>Por qué salidas grabar el audio del sistema</summary>
/// <remarks>
/// Se eligen las que han sonado en los últimos treinta segundos y la salida
/// por defecto; durante un rato tras <see cref="GrabarTodas"/>, todas las
/// activas.
/// </remarks>
public sealed class EleccionSalidas
{
    /// <summary>Lo que ha de haber sonado hasta hace tan poco para contarlo</summary>
    public static readonly TimeSpan Seguir = TimeSpan.FromSeconds(30);

    /// <summary>Cuánto se graba por todas las activas tras <see cref="GrabarTodas"/></summary>
    public static readonly TimeSpan Todas = TimeSpan.FromMinutes(2);

    /// <summary>Graba por todas las activas desde la hora dada durante <see cref="Todas"/></summary>
    public void GrabarTodas(double hora) => _todasHasta = hora + Todas.TotalSeconds;

    /// <summary>Las salidas por las que ir a grabar</summary>
    /// <param name="porDefecto">Por dónde sale el audio</param>
    /// <param name="conSonido">Las salidas por donde sonó en este bloque</param>
    /// <param name="activas">Las que están usándose</param>
    /// <param name="hora">La hora de la reunión</param>
    public HashSet<string> Elegir(string? porDefecto, IEnumerable<string> conSonido,
                                  IReadOnlyCollection<string> activas, double hora)
    {
        // Outputs that sound now get their time refreshed before the pruning below.
        foreach (var salida in conSonido) _sonoPorUltimaVez[salida] = hora;
        // Las que se han desenchufado o llevan rato sin sonar salen de la lista
        foreach (var salida in _sonoPorUltimaVez.Keys.ToList())
        {
            // Unplugged outputs are dropped even if they sounded recently; others go after 30 s of
            // silence.
            if (!activas.Contains(salida) || hora - _sonoPorUltimaVez[salida] > Seguir.TotalSeconds)
            {
                _sonoPorUltimaVez.Remove(salida);
            }
        }
        var elegidas = new HashSet<string>(_sonoPorUltimaVez.Keys);
        // Inside the GrabarTodas window every active output is included, even ones that never
        // sounded.
        if (hora < _todasHasta) elegidas.UnionWith(activas);
        // La de siempre no se deja por fuera aunque sea la única que quede
        if (porDefecto is not null) elegidas.Add(porDefecto);
        return elegidas;
    }

    /// <summary>Cuándo sonó por última vez cada salida</summary>
    private readonly Dictionary<string, double> _sonoPorUltimaVez = [];

    /// <summary>Hasta cuándo se graba por todas las salidas; ya ha pasado al inicio</summary>
    private double _todasHasta = double.NegativeInfinity;
}
