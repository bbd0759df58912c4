namespace JalsaTor.Nucleo;

/// <summary>Una fuente de captura de audio que entrega bloques mientras está en marcha.</summary>
public interface IFuenteAudio : IDisposable
{
    /// <summary>Cada bloque de audio capturado.</summary>
    event BloqueAudio Bloque;

    /// <summary>Empieza a entregar.</summary>
    void Empezar();

    /// <summary>Para la entrega — <see cref="IDisposable"/> queda para soltar del todo.</summary>
    void Parar();

    /// <summary>Pide volver a montar la captura; por defecto no hace nada.</summary>
    void VolverAMontar(string motivo) { }
}
