namespace JalsaTor.Nucleo;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Cuánto tiempo lleva una pista sin poder escribir su trozo, y cuándo se da por fallando.
/// Cuenta cada pista por separado: las dos pueden fallar por su lado.
/// </summary>
public sealed class VigiaEscritura(double plazo = 5)
{
    /// <summary>
    /// Time of the first unanswered failure per track; later failures keep the first time, so the
    /// timer does not restart.
    /// </summary>
    private readonly Dictionary<Pista, double> _desde = new();
    public double Plazo => plazo;

    /// <summary>Si alguna pista lleva ya el plazo fallando.</summary>
    public bool Fallando { get; private set; }

    /// <summary>Una escritura no ha salido. Distinto a un silencio: el silencio sí es un trozo.</summary>
    /// <returns>Si con esto cambia <see cref="Fallando"/>.</returns>
    public bool Fallo(Pista pista, double hora)
    {
        _desde.TryAdd(pista, hora);
        return Revisar(hora);
    }

    /// <summary>
    /// La pista ya ha escrito bien. No perdona a la otra pista.
    /// </summary>
    /// <returns>Si con esto cambia <see cref="Fallando"/>.</returns>
    public bool Bien(Pista pista, double hora)
    {
        // Si no estaba fallando, no cambia nada.
        if (!_desde.Remove(pista)) return false;
        // Recomputing can clear Fallando only if no other track is still past the deadline.
        return Revisar(hora);
    }

    private bool Revisar(double hora)
    {
        var era = Fallando;
        // Fallando is re-evaluated only when a failure or success is reported, not as time passes.
        Fallando = _desde.Values.Any(desde => hora - desde >= plazo);
        return era != Fallando;
    }
}
