namespace JalsaTor.Nucleo;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// El aviso de que los otros están callados mientras el usuario habla: tras un rato sin voz
/// en el sistema y varios turnos en el micro, se avisa.
/// </summary>
public sealed class VigiaOtrosCallados
{
    /// <summary>El tiempo sin voz de la otra parte antes de avisar.</summary>
    public static readonly TimeSpan Espera = TimeSpan.FromSeconds(25);

    /// <summary>Lo que deja pasar desde el último aviso antes de repetirlo.</summary>
    public static readonly TimeSpan Repetir = TimeSpan.FromMinutes(2);

    /// <summary>Los turnos en el micro que hacen falta para avisar.</summary>
    public const int Turnos = 3;

    /// <summary>El hueco entre dos turnos.</summary>
    private const double PausaTurno = 2;

    /// <summary>Cuánta voz del sistema hace falta para contar como que la otra parte habla.</summary>
    private const double Vuelta = 2;

    /// <summary>Y en qué ventana de segundos se suma.</summary>
    private const double VentanaVuelta = 10;

    /// <summary>Por encima, hay voz.</summary>
    public const double Umbral = 0.20;

    private readonly double _plazo;
    private readonly List<(double hora, double duracion)> _otrosRecientes = new();
    private double? _ultimoOtros;
    private double? _ultimaMuestra;
    private double? _ultimaVozTuya;

    // Cuándo se dio el último aviso.
    private double _ultimoAviso = double.NegativeInfinity;
    private int _turnosTuyos;

    /// <param name="plazo">El tiempo entre la última vez que el otro habló y el aviso.</param>
    public VigiaOtrosCallados(TimeSpan? plazo = null)
        => _plazo = (plazo ?? Espera).TotalSeconds;

    /// <summary>Lo que hay que esperar tras las últimas voces de la otra parte.</summary>
    public double Plazo => _plazo;

    /// <summary>Si los otros están callados mientras se habla.</summary>
    public bool Callados { get; private set; }

    /// <summary>Si con esta medida hay que avisar.</summary>
    public bool Revisar(double mic, double sistema, double hora)
    {
        // El tiempo desde la medida anterior, acotado a un segundo; la primera cuenta un cuarto.
        var antes = _ultimaMuestra ?? hora - 0.25;
        _ultimaMuestra = hora;

        // Each reading counts for at most one second of voice, so a gap between readings does not
        // inflate the sum.
        var transcurrido = Math.Clamp(hora - antes, 0, 1);
        if (sistema > Umbral) _otrosRecientes.Add((hora, transcurrido));
        // Only the last ten seconds count: the other side must total two seconds of voice inside
        // it to be speaking.
        _otrosRecientes.RemoveAll(o => hora - o.hora > VentanaVuelta);

        // La otra parte habla si en la ventana suma bastante voz.
        if (_otrosRecientes.Sum(o => o.duracion) >= Vuelta)
        {
            // The other side speaking resets the user's turns and clears the warning.
            _ultimoOtros = hora;
            _ultimaVozTuya = null;
            _turnosTuyos = 0;
            Callados = false;
            return false;
        }

        // Never warns before the other side has been heard at least once.
        if (_ultimoOtros is not { } desdeOtros) return false;

        if (mic > Umbral)
        {
            // Un turno nuevo si desde la última voz en el micro pasó más que una pausa.
            if (_ultimaVozTuya is not { } desdeMic || hora - desdeMic - transcurrido > PausaTurno)
                _turnosTuyos++;
            _ultimaVozTuya = hora;
        }

        if (!Callados)
        {
            // Both conditions are needed: 25 s without the other side and at least three user
            // turns.
            if (hora - desdeOtros < _plazo || _turnosTuyos < Turnos) return false;
            Callados = true;
            _ultimoAviso = hora;
            return true;
        }

        // Once warned, the warning is repeated every two minutes until the other side speaks.
        if (hora - _ultimoAviso < Repetir.TotalSeconds) return false;
        _ultimoAviso = hora;
        return true;   // se repite pasado el plazo de repetir
    }
}
