namespace JalsaTor.Nucleo;

using System;
using System.Collections.Generic;

/// <summary>
/// De una frecuencia a otra, a la vez que avanza. Por interpolación lineal entre la muestra
/// y la que le sigue — es de sobra para una pista de voz de reunión. Guarda entre llamadas
/// dónde se quedó, para que los bloques sigan uno tras otro sin saltos.
/// </summary>
public sealed class Remuestreador(int origen, int destino)
{
    /// <summary>
    /// Input samples advanced per output sample: 48000 to 16000 gives a step of 3.
    /// </summary>
    private readonly double _paso = (double)origen / destino;
    private double _posicion;
    private float _anterior;

    /// <summary>La frecuencia de entrada.</summary>
    public int Origen => origen;

    /// <summary>Lo que sale de pasar este bloque a la frecuencia de destino.</summary>
    public float[] Procesar(ReadOnlySpan<float> x)
    {
        // Equal rates pass through without touching the position, so switching back later would
        // carry no stale offset.
        if (origen == destino || x.IsEmpty) return x.ToArray();

        // Capacity estimate: 4800 samples at step 3 give about 1600, plus two for rounding.
        var salida = new List<float>((int)(x.Length / _paso) + 2);
        var fin = x.Length - 1;

        while (_posicion <= fin)
        {
            var i = (int)Math.Floor(_posicion);
            var fraccion = (float)(_posicion - i);
            // La que estaba antes de lo cogido la última vez — la primera, la que había.
            var a = i < 0 ? _anterior : x[i];
            // Past the end the last sample is repeated, so the final output never reads outside
            // the block.
            var b = i + 1 <= fin ? x[i + 1] : x[fin];
            salida.Add(a + (b - a) * fraccion);
            _posicion += _paso;
        }

        // Keeps the fractional position relative to the next block, so no samples are skipped or
        // repeated at block edges.
        _posicion -= x.Length;          // lo gastado queda fuera
        _anterior = x[fin];
        return salida.ToArray();
    }
}
