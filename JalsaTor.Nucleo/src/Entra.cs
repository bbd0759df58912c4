using System.Net.Http;

namespace JalsaTor.Nucleo;

/// <summary>Entrar con Microsoft, igual que con Google.</summary>
public static class Entra
{
    /// <summary>
    /// El ID de cliente de la app de Microsoft (Microsoft Entra ID). Vacío: entrar con Microsoft no está disponible.
    /// </summary>
    public const string ClienteId = "";

    /// <summary>
    /// The "common" endpoint, with the same path used for authorize and token.
    /// </summary>
    private const string Base = "https://login.microsoftonline.com/common/oauth2/v2.0/";

    /// <summary>Sin ID de cliente el botón no se ofrece.</summary>
    public static bool Disponible => ClienteId.Length > 0;

    /// <summary>
    /// The redirect goes to a local listener on the given port.
    /// </summary>
    public static Pkce.Peticion Empezar(int puerto, string clienteId = ClienteId) =>
        Pkce.Empezar(Base + "authorize", clienteId, $"http://localhost:{puerto}/");

    /// <summary>
    /// The "microsoft" label is handed to Pkce.IdToken, which throws when no ID token comes back.
    /// </summary>
    public static Task<string> IdToken(Pkce.Peticion p, string vuelta, HttpClient http, CancellationToken ct = default, string clienteId = ClienteId) =>
        Pkce.IdToken(Base + "token", clienteId, "microsoft", p, vuelta, http, ct);
}
