using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalsaTor.Nucleo;

/// <summary>Lo que el usuario deja elegido en este equipo. Cada cambio se guarda en el momento.</summary>
public sealed class Ajustes
{
    private readonly string _archivo;
    private readonly Lock _cerrojo = new();
    private string? _idioma;
    private bool _enviarActaAlTerminar;

    /// <param name="archivo">Donde se guardan; si no, junto a historial.json</param>
    public Ajustes(string? archivo = null)
    {
        _archivo = archivo ?? Path.Combine(Carpetas.Raiz, "ajustes.json");
        try
        {
            if (File.Exists(_archivo) && JsonNode.Parse(File.ReadAllText(_archivo)) is JsonObject leidos)
            {
                _idioma = leidos["idioma"]?.GetValue<string>();
                _enviarActaAlTerminar = leidos["enviarActaAlTerminar"]?.GetValue<bool>() ?? false;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            Registro.Escribir($"ajustes sin leer: {error.GetType().Name}");
        }
    }

    /// <summary>El idioma de la interfaz; null sigue al de Windows.</summary>
    public string? Idioma
    {
        get => _idioma;
        set { _idioma = value; Guardar(); }
    }

    /// <summary>Mandar el acta al correo de la cuenta al terminar cada reunión.</summary>
    public bool EnviarActaAlTerminar
    {
        get => _enviarActaAlTerminar;
        set { _enviarActaAlTerminar = value; Guardar(); }
    }

    private void Guardar()
    {
        lock (_cerrojo)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_archivo)!);
                File.WriteAllText(_archivo, new JsonObject { ["idioma"] = _idioma, ["enviarActaAlTerminar"] = _enviarActaAlTerminar }.ToJsonString());
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                Registro.Escribir($"ajustes sin guardar: {error.GetType().Name}");
            }
        }
    }
}
