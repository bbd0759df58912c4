using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalsaTor.Nucleo;

/// <summary>El resultado de un envío: cuántos se enviaron y a quién.</summary>
public sealed record ResultadoEnvio(int Enviados, IReadOnlyList<string> Para);

/// <summary>La línea partida en las direcciones válidas y las malas.</summary>
public sealed record Destinatarios(IReadOnlyList<string> Validas, IReadOnlyList<string> Malas)
{
    /// <summary>
    /// A line is accepted only when no address in it is bad.
    /// </summary>
    public bool Ok => Malas.Count == 0;
}
