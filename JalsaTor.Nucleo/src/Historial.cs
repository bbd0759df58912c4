using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalsaTor.Nucleo;

/// <summary>Una reunión guardada de las que aún están en la lista</summary>
public sealed record ReunionGuardada(Guid Id, string Titulo, DateTimeOffset Fecha);

/// <summary>Lo que queda de las reuniones guardadas en este equipo</summary>
public sealed class Historial
{
    /// <summary>Máximo de reuniones en la lista; de las más viejas, se olvidan</summary>
    public const int Maximo = 200;

    /// <param name="archivo">Donde se guarda la lista; si no, el de la instalación</param>
    public Historial(string? archivo = null)
    {
        // Without a path the list lives in the installation's root folder.
        _archivo = archivo ?? Path.Combine(Carpetas.Raiz, "historial.json");
        _cerrojo = new();
    }

    /// <summary>Las guardadas, la más reciente primero</summary>
    public IReadOnlyList<ReunionGuardada> Todas()
    {
        lock (_cerrojo)
        {
            // Sorting at read time keeps the newest first whatever order the file holds.
            return (Leer() ?? []).OrderByDescending(r => r.Fecha).ToList();
        }
    }

    /// <summary>Apunta una reunión guardada; si ya estaba, se la pone al día</summary>
    public void Apuntar(ActaLista acta)
    {
        // A record whose Id is not a Guid is skipped without error.
        if (!Guid.TryParse(acta.Id, out var id)) return;
        lock (_cerrojo)
        {
            // A list that could not be read is not saved over, so the ones on disk are not lost.
            if (Leer() is not { } lista) return;
            // Removing first keeps a single entry per Id, so calling again updates rather than
            // duplicates.
            lista.RemoveAll(r => r.Id == id);
            lista.Add(new(id, acta.Titulo, acta.Fecha));
            // After sorting, only the newest 200 are kept; older ones drop out of the file.
            Guardar(lista.OrderByDescending(r => r.Fecha).Take(Maximo).ToList());
        }
    }

    /// <summary>Quita una reunión de la lista; solo la de la lista</summary>
    public void Quitar(Guid id)
    {
        lock (_cerrojo)
        {
            if (Leer() is { } lista && lista.RemoveAll(r => r.Id == id) > 0) Guardar(lista);
        }
    }

    /// <summary>Da por olvidadas todas las guardadas</summary>
    public void Olvidar()
    {
        lock (_cerrojo)
        {
            Guardar([]);
        }
    }

    // ---------------------------------------------------------------
    /// <returns>Null si el archivo está pero no se puede leer ahora</returns>
    private List<ReunionGuardada>? Leer()
    {
        try
        {
            // A missing file or JSON that is not an array reads as an empty list, not an error.
            if (!File.Exists(_archivo) || JsonNode.Parse(File.ReadAllText(_archivo)) is not JsonArray array)
            {
                return [];
            }
            var reuniones = new List<ReunionGuardada>();
            foreach (var nodo in array.OfType<JsonObject>())
            {
                // Entries lacking a valid id or date are skipped, whatever the others hold; a
                // missing title, or one that is not text, becomes an empty string.
                if (!(nodo["id"] is JsonValue i && i.TryGetValue(out string? texto) && Guid.TryParse(texto, out var id))) continue;
                if (!(nodo["fecha"] is JsonValue f && f.TryGetValue(out DateTimeOffset fecha))) continue;
                reuniones.Add(new(id, nodo["titulo"] is JsonValue t && t.TryGetValue(out string? titulo) ? titulo : "", fecha));
            }
            return reuniones;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Registro.Escribir("historial: no se pudo leer (" + error.GetType().Name + ")");
            return null;
        }
        catch (Exception error) when (error is JsonException
                                              or InvalidOperationException
                                              or FormatException)
        {
            return [];
        }
    }

    private void Guardar(List<ReunionGuardada> lista)
    {
        try
        {
            var array = new JsonArray();
            foreach (var reunion in lista)
            {
                array.Add(new JsonObject
                {
                    ["id"] = reunion.Id.ToString(),
                    ["titulo"] = reunion.Titulo,
                    ["fecha"] = reunion.Fecha
                });
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_archivo)!);
            // Writing to a side file and then moving it over means readers see either the old list
            // or the new one, never half a file.
            var parcial = _archivo + ".parte";
            File.WriteAllText(parcial, array.ToJsonString());
            File.Move(parcial, _archivo, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Save failures are only logged, so the list in memory and the one on disk may then
            // differ.
            Registro.Escribir("historial: no se pudo guardar (" + error.GetType().Name + ")");
        }
    }

    private readonly string _archivo;
    private readonly object _cerrojo;
}
