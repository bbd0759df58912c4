namespace JalsaTor.Nucleo;

/// <summary>La pista de fuera mezclada, para sonar por una o por varias salidas</summary>
/// <remarks>
/// Una cola para cada salida. Cada cola espera a tener un poco guardado antes
/// de empezar a sonar y, cuando se queda vacía, vuelve a esperar. Si está
/// parada demasiado tiempo sin llegar a sonar, lo poco que tenga se olvida.
/// </remarks>
public sealed class Mezclador
{
    /// <summary>Muestras por segundo</summary>
    public int Frecuencia { get; }

    /// <summary>Segundos que se guardan antes de empezar a sonar por una salida</summary>
    public const double Colchon = 0.1;

    /// <summary>Máximo guardado por salida, en segundos</summary>
    public const double Maximo = 0.5;

    /// <summary>Segundos parado sin sonar a partir de los cuales se olvida lo que quede</summary>
    public const double Viejo = 0.25;

    public Mezclador(int frecuencia)
    {
        Frecuencia = frecuencia;
        // At 48 000 Hz this gives a 4 800-sample cushion, a 24 000-sample cap and 12 000 samples
        // as the stale limit.
        _colchon = (int)(Frecuencia * Colchon);
        _maximo = (int)(Frecuencia * Maximo);
        _viejo = (int)(Frecuencia * Viejo);
        _colas = [];
    }

    /// <summary>A cuántas salidas se está sonando ya</summary>
    public int Salidas => _colas.Count;

    /// <summary>Mete muestras de una fuente en la cola de una salida</summary>
    public void Poner(string salida, ReadOnlySpan<float> mono)
    {
        if (mono.IsEmpty) return;
        if (!_colas.TryGetValue(salida, out var cola)) _colas[salida] = cola = new();
        cola.Muestras.AddRange(mono);
        // Any new data resets the idle count, so a queue is only discarded after it sits unfed.
        cola.Parada = 0;
        // Si nadie saca las muestras, se queda lo más reciente y lo demás se pierde
        if (cola.Muestras.Count > _maximo) cola.Muestras.RemoveRange(0, cola.Muestras.Count - _colchon);
    }

    /// <summary>Da por perdida la cola de una salida</summary>
    public void Quitar(string salida) => _colas.Remove(salida);

    /// <summary>Suma lo que toque de cada cola y lo deja entre -1 y 1</summary>
    public float[] Sacar(int cuantas)
    {
        var salida = new float[Math.Max(0, cuantas)];
        if (salida.Length == 0) return salida;
        foreach (var cola in _colas.Values)
        {
            int pendientes = cola.Muestras.Count;
            if (!cola.Sonando)
            {
                // Hasta tener un poco guardado no se arranca
                if (pendientes < _colchon)
                {
                    // Parada más de la cuenta: lo guardado ya no vale
                    cola.Parada = Math.Min(cola.Parada + salida.Length, _viejo + 1);
                    if (cola.Parada <= _viejo) continue;
                    cola.Muestras.Clear();
                    continue;
                }
                cola.Sonando = true;
            }
            // A short queue fills only the start of the request; the rest stays silent for that
            // output.
            int cuantos = Math.Min(pendientes, salida.Length);
            for (int i = 0; i < cuantos; i++) salida[i] += cola.Muestras[i];
            cola.Muestras.RemoveRange(0, cuantos);
            // Vacía: se vuelve a esperar
            if (cola.Muestras.Count == 0) cola.Sonando = false;
        }
        // Outputs are added together, so the sum can leave [-1, 1] and is clamped here.
        for (int i = 0; i < salida.Length; i++) salida[i] = Math.Clamp(salida[i], -1f, 1f);
        return salida;
    }

    // ---------------------------------------------------------------
    private readonly Dictionary<string, Cola> _colas;

    /// <summary>Muestras que se guardan antes de arrancar en una salida</summary>
    private readonly int _colchon;

    /// <summary>Máximo de muestras por cola</summary>
    private readonly int _maximo;

    /// <summary>Muestras paradas sin sonar a partir de las cuales lo guardado no vale</summary>
    private readonly int _viejo;

    private sealed class Cola
    {
        /// <summary>Ya se está sonando en ella</summary>
        public bool Sonando;

        /// <summary>Muestras seguidas en que se ha estado parado sin sonar</summary>
        public int Parada;

        public readonly List<float> Muestras = [];
    }
}
