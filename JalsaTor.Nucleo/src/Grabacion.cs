using System.Diagnostics;
using System.Threading;

namespace JalsaTor.Nucleo;

/// <summary>Graba el micrófono y el audio del sistema en trozos en disco</summary>
public sealed class Grabacion : IDisposable
{
    /// <summary>
    /// Two sources, one per track, each with its own disk track and converter; the injected clock
    /// lets tests drive time instead of a stopwatch.
    /// </summary>
    public Grabacion(Guid id, CarpetaTrozos carpeta, ICodificador codificador,
                     IFuenteAudio mic, IFuenteAudio sistema, Func<double>? reloj = null,
                     VigiaOtrosCallados? callados = null)
    {
        Id = id;
        _callados = callados ?? new VigiaOtrosCallados();
        _carpeta = carpeta;
        _codificador = codificador;
        _fuentes = new() { [Pista.Mic] = mic, [Pista.Sistema] = sistema };
        // Without an injected clock, a stopwatch is created here but only started in Empezar, so
        // Segundos stays at the prior seconds until recording begins.
        if (reloj is null)
        {
            var cronometro = new Stopwatch();
            _reloj = () => cronometro.Elapsed.TotalSeconds;
            _arrancarReloj = cronometro.Start;
        }
        else
        {
            _reloj = reloj;
        }
    }

    public Guid Id { get; }
    public event Action<Trozo>? TrozoListo;

    /// <summary>Nivel de cada pista, de 0 a 1, varias veces por segundo</summary>
    public event Action<Pista, double>? Nivel;

    /// <summary>Los demás dejan de oírse (true) o se les vuelve a oír (false)</summary>
    public event Action<bool>? OtrosCallados;

    /// <summary>El audio deja de poder escribirse en disco (true) o vuelve a escribirse (false)</summary>
    public event Action<bool>? EscrituraFallando;

    /// <summary>
    /// Solo para la prueba de aceptación: sin el temporizador que rellena cada
    /// segundo, el rellenado se llama a mano.
    /// </summary>
    internal bool SinTemporizador { get; init; }

    /// <summary>Segundos grabados, vengan de donde vengan</summary>
    public double Segundos => _antes + _reloj();

    public void Empezar()
    {
        _carpeta.Marcar(Id, "grabando");
        // Pending chunks from an earlier session are encoded first, so the seconds read next
        // include them and the new clock continues from there.
        PistaEnDisco.CodificarPendientes(_carpeta, Id, _codificador);
        // Time already on disk becomes the offset: a resumed meeting with 120 s saved stamps new
        // audio from 120 s on.
        _antes = _carpeta.Segundos(Id);

        foreach (var pista in _fuentes.Keys)
        {
            var guardada = new PistaEnDisco(Id, pista, _carpeta, _codificador, 0.5);
            guardada.TrozoListo += t => TrozoListo?.Invoke(t);
            _pistas[pista] = guardada;
            // Handlers are attached before any source starts, so no early block arrives without a
            // track to write to.
            _fuentes[pista].Bloque += (datos, canales, frecuencia) => Recibir(pista, datos, canales, frecuencia);
        }
        _arrancarReloj?.Invoke();
        if (!SinTemporizador)
        {
            // The one-second timer keeps chunks closing and the silence check running even when no
            // audio comes in.
            _relleno = new Timer(_ => Rellenar(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }
        foreach (var (pista, fuente) in _fuentes)
        {
            try { fuente.Empezar(); }
            catch (Exception error)
            {
                // Lo que se puede grabar no se pierde por esto
                Registro.Escribir($"{Pistas.Nombre(pista)}: no empieza ({error.GetType().Name}: {error.Message})");
            }
        }
        Registro.Escribir($"grabación {Id} empieza (antes {_antes:F1} s)");
    }

    /// <summary>Para de escribir y cierra los trozos que quedan</summary>
    /// <remarks>
    /// No se tiene <c>_cerrojo</c> mientras se espera a que se cierren las
    /// pistas.
    /// </remarks>
    public async Task Terminar()
    {
        // The flag is set under the lock so blocks and the timer that arrive later return at once;
        // a second call does nothing.
        using (var cerrojo = _cerrojo.EnterScope())
        {
            if (_terminada) return;
            _terminada = true;
        }
        _relleno?.Dispose();
        foreach (var fuente in _fuentes.Values)
        {
            try { fuente.Parar(); }
            catch (Exception error) { Registro.Escribir("parar fuente: " + error.GetType().Name); }
        }
        // Each track is filled up to the final time under the lock, then closing is awaited
        // outside it so incoming callbacks never wait on disk work. A disk that fails (full or
        // gone) is only noted, so every track is still closed and the folder unmarked.
        using (var cerrojo = _cerrojo.EnterScope())
        {
            var hora = Hora();
            foreach (var (pista, guardada) in _pistas) Escribir(pista, hora, () => guardada.Rellenar(hora), cuentaBien: false);
        }
        try { await Task.WhenAll(_pistas.Values.Select(p => p.Cerrar())); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Registro.Escribir($"grabación {Id}: una pista no se cierra ({error.GetType().Name}: {error.Message})");
        }
        _carpeta.Desmarcar(Id, "grabando");
        Registro.Escribir($"grabación {Id} termina ({_carpeta.Segundos(Id):F1} s en disco)");
    }

    public void Dispose()
    {
        _relleno?.Dispose();
        foreach (var fuente in _fuentes.Values) fuente.Dispose();
        foreach (var pista in _pistas.Values) pista.Dispose();
    }

    // ---------------------------------------------------------------
    double Hora() => _antes + _reloj();

    /// <summary>
    /// Called from the source's thread; events are raised only after the lock is released, so
    /// handlers cannot deadlock against Terminar or Rellenar.
    /// </summary>
    private void Recibir(Pista pista, ReadOnlySpan<float> datos, int canales, int frecuencia)
    {
        float[] mono;
        double hora;
        var formato = new FormatoAudio(frecuencia, canales);
        double nivel;
        bool? cambio;
        using (var cerrojo = _cerrojo.EnterScope())
        {
            if (_terminada) return;
            mono = _conversores[pista].Procesar(datos, formato, out var cambiado);
            // On a format change the current chunk is cut so audio in the old and new formats
            // never share a chunk.
            if (cambiado is { } viejo)
            {
                // La máquina no es la misma: lo ya escrito vale para lo viejo
                bool cortado = _pistas[pista].CortarTrozo(1);
                Registro.Escribir($"{Pistas.Nombre(pista)}: formato {viejo} -> {formato}, conversor rehecho" +
                                  (cortado ? ", trozo cerrado" : ""));
            }
            // The converter may return nothing while it buffers; such blocks neither move the
            // level nor count as a write.
            if (mono.Length == 0) return;
            nivel = Medidor.Nivel(mono);
            // The peak holds the loudest level since the last fill and is reset there each second.
            _picos[pista] = Math.Max(_picos[pista], nivel);
            hora = Hora();
            cambio = Escribir(pista, hora, () => _pistas[pista].Escribir(mono, hora), cuentaBien: true);
        }
        Avisar(cambio);
        Nivel?.Invoke(pista, nivel);
    }

    /// <summary>
    /// Hace que el audio llegue al disco o se apunta que no se está pudiendo
    /// </summary>
    /// <remarks>
    /// Solo con <paramref name="cuentaBien"/> lo escrito cuenta para salir del
    /// aviso: lo hacen los bloques que vienen de la fuente y no el rellenador.
    /// </remarks>
    /// <returns>El cambio de estado, para avisarlo fuera del candado</returns>
    private bool? Escribir(Pista pista, double hora, Action escribir, bool cuentaBien = true)
    {
        try
        {
            escribir();
            // Returns false only when this write ends a failure state; null means no change to
            // report.
            return cuentaBien && _escritura.Bien(pista, hora) ? false : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Espacio agotado o el volumen desmontado: se apunta de vez en cuando
            if (_fallosEscritura++ % 500 == 0)
            {
                Registro.Escribir($"{Pistas.Nombre(pista)}: audio sin escribir ({_fallosEscritura}) {error.GetType().Name}: {error.Message}");
            }
            return _escritura.Fallo(pista, hora) ? true : null;
        }
    }

    private void Avisar(bool? cambio)
    {
        if (cambio is not { } fallando) return;
        Registro.Escribir(fallando
            ? "el audio no se está escribiendo en disco: se avisa"
            : "el audio vuelve a escribirse en disco");
        EscrituraFallando?.Invoke(fallando);
    }

    /// <summary>Trozo nuevo aunque no entre audio, y revisar quién sigue ahí</summary>
    internal void Rellenar()
    {
        bool aviso, antes, despues;
        bool? cambio = null;
        using (var cerrojo = _cerrojo.EnterScope())
        {
            if (_terminada) return;
            var hora = Hora();
            foreach (var (pista, guardada) in _pistas)
            {
                // Fills pass cuentaBien false, so only real audio from a source can clear the
                // write warning.
                var cambioEscritura = Escribir(pista, hora, () => guardada.Rellenar(hora), cuentaBien: false);
                // The last non-null change across tracks wins, so one call reports at most one
                // change.
                cambio = cambioEscritura ?? cambio;
            }
            antes = _callados.Callados;
            // The silence check uses the peaks from the past second, before they are reset below.
            aviso = _callados.Revisar(_picos[Pista.Mic], _picos[Pista.Sistema], hora);
            despues = _callados.Callados;
            _picos[Pista.Mic] = _picos[Pista.Sistema] = 0;
        }
        if (aviso)
        {
            Registro.Escribir("otros callados: la pista de los demás se vuelve a montar");
            // Remounting the system source happens outside the lock, and a failure is only logged.
            try { _fuentes[Pista.Sistema].VolverAMontar("otros callados"); }
            catch (Exception error) { Registro.Escribir("volver a montar: " + error.GetType().Name); }
        }
        Avisar(cambio);
        if (antes != despues)
        {
            if (!despues) Registro.Escribir("otros callados: se les vuelve a oír");
            OtrosCallados?.Invoke(despues);
        }
    }

    private readonly CarpetaTrozos _carpeta;
    private readonly ICodificador _codificador;
    private readonly Dictionary<Pista, IFuenteAudio> _fuentes;
    private readonly Dictionary<Pista, PistaEnDisco> _pistas = [];
    private readonly Dictionary<Pista, ConversorPista> _conversores = new() { [Pista.Mic] = new(PistaEnDisco.Frecuencia), [Pista.Sistema] = new(PistaEnDisco.Frecuencia) };
    private readonly Dictionary<Pista, double> _picos = new() { [Pista.Mic] = 0, [Pista.Sistema] = 0 };
    private readonly Func<double> _reloj;
    private readonly VigiaOtrosCallados _callados;
    private readonly Lock _cerrojo = new();
    private readonly VigiaEscritura _escritura = new(5);
    private int _fallosEscritura;
    private double _antes;
    private Timer? _relleno;
    private bool _terminada;
    private readonly Action? _arrancarReloj;
}
