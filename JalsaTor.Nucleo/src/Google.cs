using System.Net.Http;

namespace JalsaTor.Nucleo;

/// <summary>
/// Inicio de sesión con Google mediante PKCE: el cliente OAuth con redirección por esquema
/// propio y, aparte, el cliente de escritorio con redirección a localhost.
/// </summary>
public static class Google
{
    /// <summary>El identificador del cliente OAuth.</summary>
    public const string ClienteId = "YOUR_CLIENT_ID.apps.googleusercontent.com";

    /// <summary>El identificador del cliente de escritorio.</summary>
    public const string ClienteEscritorio = "";

    /// <summary>El secreto del cliente de escritorio.</summary>
    public const string SecretoEscritorio = "";

    /// <summary>El esquema de redirección derivado del identificador del cliente.</summary>
    public static string Esquema => "com.googleusercontent.apps." + ClienteId.Replace(".apps.googleusercontent.com", "");

    /// <summary>La dirección de vuelta que Google invoca.</summary>
    public static string Redireccion => Esquema + ":/oauth2redirect";

    /// <summary>Empieza la petición de autorización.</summary>
    public static Pkce.Peticion Empezar() =>
        Pkce.Empezar("https://accounts.google.com/o/oauth2/v2/auth", ClienteId, Redireccion);

    /// <summary>Solo mira que el texto comience por nuestro esquema.</summary>
    public static bool EsVuelta(string? texto) =>
        texto != null && texto.StartsWith(Esquema + ":", StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc cref="Pkce.IdToken"/>
    public static Task<string> IdToken(Pkce.Peticion p, string vuelta, HttpClient http, CancellationToken ct = default) =>
        Pkce.IdToken("https://oauth2.googleapis.com/token", ClienteId, "google", p, vuelta, http, ct);

    // ---- Cliente de escritorio: redirección a localhost y secreto propio ----

    /// <summary>¿Hay cliente de escritorio configurado?</summary>
    public static bool EscritorioDisponible => ClienteEscritorio.Length > 0;

    /// <inheritdoc cref="Empezar"/>
    public static Pkce.Peticion EmpezarEscritorio(int puerto, string clienteId = ClienteEscritorio) =>
        Pkce.Empezar("https://accounts.google.com/o/oauth2/v2/auth", clienteId, $"http://localhost:{puerto}/");

    /// <inheritdoc cref="Pkce.IdToken"/>
    public static Task<string> IdTokenEscritorio(Pkce.Peticion p, string vuelta, HttpClient http, CancellationToken ct = default,
                                                  string clienteId = ClienteEscritorio, string secreto = SecretoEscritorio) =>
        Pkce.IdToken("https://oauth2.googleapis.com/token", clienteId, "google", p, vuelta, http, ct, secreto);
}
