namespace JalsaTor.Nucleo;

using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Llevar hacia arriba lo que hay en la carpeta, y esperar el Acta si hace falta.
/// </summary>
public sealed class Seguimiento
{
    private readonly Nube _nube;
    private readonly Func<TimeSpan, CancellationToken, Task> _dormir;
    // Una sola creación y una sola subida a la vez.
    private readonly SemaphoreSlim _creando = new(1, 1);
    /// <summary>
    /// Uploads from SubirYa and Cerrar share this, so only one upload is in flight at a time.
    /// </summary>
    private readonly SemaphoreSlim _subiendo;

    /// <summary>La marca que queda en la carpeta cuando la reunión ya está creada en el servidor.</summary>
    public const string MarcaCreada = "creada";

    public Seguimiento(Nube nube, Func<TimeSpan, CancellationToken, Task>? dormir = null)
    {
        _nube = nube;
        // The wait is injectable so polling can be tested without real delays.
        _dormir = dormir ?? Task.Delay;
        _subiendo = new SemaphoreSlim(1, 1);
    }

    private CarpetaTrozos Carpeta => _nube.Carpeta;

    /// <summary>Si el último <see cref="Cerrar"/> dejó trozos fuera por el máximo de la reunión.</summary>
    public bool TopeAlcanzado { get; private set; }

    /// <summary>
    /// Crea la reunión en el servidor, una sola vez. La hora es la de creación de su carpeta,
    /// o la de ahora si la carpeta no existe.
    /// </summary>
    public async Task Crear(Guid id, CancellationToken ct = default)
    {
        await _creando.WaitAsync(ct);
        try
        {
            // The marker makes creation idempotent; the semaphore keeps two callers from both
            // passing this check before one of them marks.
            if (Carpeta.Tiene(id, MarcaCreada)) return;
            // Using the folder's creation time gives the meeting its real start even when it is
            // created on the server long after recording.
            var cuando = Directory.Exists(Carpeta.De(id))
                ? Directory.GetCreationTimeUtc(Carpeta.De(id))
                : DateTime.UtcNow;
            await _nube.CrearReunion(id, new DateTimeOffset(cuando, TimeSpan.Zero), ct);
            // Marked only after the server accepted; if the call throws, the next attempt creates
            // again.
            Carpeta.Marcar(id, MarcaCreada);
        }
        finally { _creando.Release(); }
    }

    /// <summary>
    /// Se llama al acabarse un trozo. Sube éste, y también los anteriores de la misma pista
    /// que sigan sin subir. Que falle no importa: los que queden se llevarán más tarde.
    /// </summary>
    public async Task SubirYa(Trozo trozo, CancellationToken ct = default)
    {
        try
        {
            // Any exception other than ErrorNube, cancellation included, propagates to the caller.
            await Crear(trozo.Reunion, ct);
            await Subir(trozo, ct);
            // Earlier chunks of the same track are retried in index order so the server receives
            // them in sequence.
            foreach (var antes in Carpeta.Trozos(trozo.Reunion)
                                         .Where(t => t.Pista == trozo.Pista
                                                  && t.Indice < trozo.Indice
                                                  && !Carpeta.EstaSubido(t))
                                         .OrderBy(t => t.Indice))
                await Subir(antes, ct);
        }
        catch (ErrorNube e)
            { Registro.Escribir($"subida {trozo.Id} pendiente: {e.Tipo} {e.Codigo}"); }
    }

    /// <summary>
    /// Sube lo que quede sin subir de la reunión y la cierra en el servidor.
    /// </summary>
    public async Task Cerrar(Guid id, CancellationToken ct = default)
    {
        TopeAlcanzado = false;
        await Crear(id, ct);
        // Only a meeting-cap rejection is swallowed; any other error stops the close so nothing is
        // closed with chunks missing.
        foreach (var pendiente in Carpeta.Trozos(id).Where(t => !Carpeta.EstaSubido(t)))
            try { await Subir(pendiente, ct); }
            catch (ErrorNube e) when (Nube.EsTopeDeReunion(e)) { TopeAlcanzado = true; /* no entró: la reunión se lleva igual */ }

        // Closed only after every pending chunk was tried.
        await _nube.Cerrar(id, ct);
    }

    private async Task Subir(Trozo trozo, CancellationToken ct)
    {
        await _subiendo.WaitAsync(ct);
        try { await _nube.Subir(trozo, ct); }
        finally { _subiendo.Release(); }
    }

    /// <summary>
    /// Espera a que la nube haya acabado lo que tenía y dé el resultado. Cuando está listo
    /// devuelve el Acta y borra lo ya subido; si el análisis falla, lanza el error.
    /// </summary>
    public async Task<ActaLista> EsperarActa(Guid id, IProgress<ProgresoProcesado>? progreso = null,
                                             CancellationToken ct = default)
    {
        while (true)
        {
            var estado = await _nube.Progreso(id, ct);
            progreso?.Report(estado);
            // Ready is checked before failed, so a state reporting both returns the minutes.
            if (estado.Lista)
            {
                var acta = await _nube.Acta(id, ct);
                // Local uploaded chunks are deleted only after the minutes are in hand.
                Carpeta.BorrarSubidos(id);
                return acta;
            }
            if (estado.Fallida)
                throw new ErrorNube(TipoError.Rechazado, estado.Fallo, 0);

            // Polls every three seconds without limit; only cancellation, a failed state or a
            // thrown error ends the loop.
            await _dormir(Espera, ct);
        }
    }

    /// <summary>
    /// Borra lo ya subido de las reuniones que ya tienen su Acta.
    /// </summary>
    public void LimpiarConActa()
    {
        foreach (var id in Carpeta.ConActa())
            Carpeta.BorrarSubidos(id);
    }

    /// <summary>Las que están esperando, de la cuenta dada.</summary>
    public IEnumerable<Guid> Pendientes(string? cuenta = null)
        => Carpeta.Rescatables().Concat(Carpeta.PorSeguir())
                  .Where(id => Carpeta.EsDe(id, cuenta));

    private static readonly TimeSpan Espera = TimeSpan.FromSeconds(3);
}
