using System.Text.Json.Nodes;

namespace JalsaTor.Nucleo;

/// <summary>
/// Lo que sale mal al hablar con la nube: de qué tipo es, el código que dio el servidor, su HTTP
/// (0 si no vino de HTTP) y el cuerpo de la respuesta, si lo había.
/// </summary>
public sealed class ErrorNube(TipoError tipo, string? codigo = null, int status = 0, JsonObject? cuerpo = null)
    : Exception($"{tipo} {codigo}".TrimEnd())
{
    public TipoError Tipo { get; } = tipo;
    public string? Codigo { get; } = codigo;
    public int Status { get; } = status;
    public JsonObject? Cuerpo { get; } = cuerpo;
}
