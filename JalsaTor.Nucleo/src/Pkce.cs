using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace JalsaTor.Nucleo;

/// <summary>
/// Autorización Google por PKCE, lo mismo para el escritorio que para la extensión.
/// </summary>
public static class Pkce
{
    /// <param name="Verificador">Para el cambio del código por el token.</param>
    /// <param name="Redireccion">Para el cambio del código por el token, que ha de llevar la misma que se pidió.</param>
    public sealed record Peticion(Uri Url, string Verificador, string Estado, string Redireccion);

    /// <summary>
    /// Prepara la dirección de autorización, con su verificador y su estado.
    /// </summary>
    public static Peticion Empezar(string autorizar, string clienteId, string redireccion)
    {
        // 48 random bytes give a 64-character verifier, within the 43 to 128 that PKCE allows.
        var verificador = Aleatorio(48);
        // S256 challenge: base64url, with no padding, of the SHA-256 of the verifier's ASCII
        // bytes.
        var desafio = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verificador)));
        var estado = Aleatorio(24);
        var parametros = string.Join("&",
        new[]
        {
            ("client_id", clienteId),
            ("redirect_uri", redireccion),
            ("response_type", "code"),
            ("scope", "openid email profile"),
            ("code_challenge", desafio),
            ("code_challenge_method", "S256"),
            ("state", estado),
            ("prompt", "select_account"),
        }.Select(p => $"{p.Item1}={Uri.EscapeDataString(p.Item2)}"));
        return new Peticion(new Uri($"{autorizar}?{parametros}"), verificador, estado, redireccion);
    }

    /// <summary>
    /// El <c>id_token</c> a cambio del código de la vuelta.
    /// </summary>
    /// <remarks>
    /// Se comprueba la <c>state</c>: está en la vuelta precisamente para que nada que llegue por otro sitio pueda
    /// colarse como respuesta propia.
    /// </remarks>
    /// <param name="secreto">Se manda sólo si lo hay.</param>
    public static async Task<string> IdToken(
        string token, string clienteId, string? nombre, Peticion p, string vuelta, HttpClient http,
        CancellationToken ct = default, string? secreto = null)
    {
        var consulta = Consulta(vuelta);
        if (consulta.TryGetValue("error", out var error))
            throw new ErrorNube(error == "access_denied" ? TipoError.Cancelado : TipoError.Token, error);
        // A missing state is rejected just like a wrong one; the fixed-time comparison doesn't
        // reveal how many leading characters match.
        if (!consulta.TryGetValue("state", out var estado) ||
            !CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(estado), Encoding.ASCII.GetBytes(p.Estado)))
            throw new ErrorNube(TipoError.Token, "state");
        if (!consulta.TryGetValue("code", out var codigo) || codigo.Length == 0)
            throw new ErrorNube(TipoError.Token, "code");

        // redirect_uri has to match the one in the authorisation request exactly, which is why
        // Peticion carries it.
        var pedido = new Dictionary<string, string>
        {
            ["code"] = codigo,
            ["client_id"] = clienteId,
            ["redirect_uri"] = p.Redireccion,
            ["grant_type"] = "authorization_code",
            ["code_verifier"] = p.Verificador,
        };
        if (!string.IsNullOrEmpty(secreto)) pedido["client_secret"] = secreto;
        using var cuerpo = new FormUrlEncodedContent(pedido);
        HttpResponseMessage r;
        // Only network errors become SinRed; a cancellation still propagates as cancellation.
        try { r = await http.PostAsync(token, cuerpo, ct); }
        catch (HttpRequestException) { throw new ErrorNube(TipoError.SinRed); }
        using (r)
        {
            var respuesta = await r.Content.ReadAsStringAsync(ct);
            if (!r.IsSuccessStatusCode)
            {
                // No consta el cuerpo: puede llevar datos de la cuenta.
                Registro.Escribir($"{nombre} token: {(int)r.StatusCode}");
                throw new ErrorNube(TipoError.Token, nombre, (int)r.StatusCode);
            }

            var id = System.Text.Json.Nodes.JsonNode.Parse(respuesta)?["id_token"]?.GetValue<string>();
            if (id is not { Length: > 0 }) throw new ErrorNube(TipoError.Token, "sin_id_token");
            return id;
        }
    }

    /// <summary>
    /// Los parámetros de la dirección de vuelta.
    /// </summary>
    /// <remarks>
    /// Los que haya entre la <c>?</c> y la <c>#</c>, si la hay.
    /// </remarks>
    static Dictionary<string, string> Consulta(string vuelta)
    {
        var t = new Dictionary<string, string>(StringComparer.Ordinal);
        var c = vuelta.IndexOf('?');
        if (c < 0) return t;
        // Looks for the # only after the ?, so a fragment ends the query without cutting it short.
        var fin = vuelta.IndexOf('#', c);
        foreach (var s in vuelta[(c + 1)..(fin < 0 ? vuelta.Length : fin)].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = s.IndexOf('=');
            var clave = Uri.UnescapeDataString(i < 0 ? s : s[..i]);
            // A repeated key keeps its first value; a key with no = maps to an empty string.
            t.TryAdd(clave, i < 0 ? "" : Uri.UnescapeDataString(s[(i + 1)..].Replace('+', ' ')));
        }
        return t;
    }

    /// <summary>
    /// Espera la vuelta de la autorización en un puerto local libre.
    /// </summary>
    public sealed class Espera : IDisposable
    {
        public int Puerto { get; }
        readonly HttpListener _oyente = new();

        public Espera()
        {
            // The port is released before the listener takes it, so another process could grab it
            // in between; Start would then fail.
            Puerto = PuertoLibre();
            _oyente.Prefixes.Add($"http://localhost:{Puerto}/");
            _oyente.Start();
        }

        /// <summary>
        /// La última vuelta, y una página que lo diga para que nadie diera por roto lo que ocurre.
        /// </summary>
        /// <remarks>
        /// Una cancelación detiene el oyente y termina la espera sin vuelta.
        /// </remarks>
        public async Task<string> Vuelta(string pagina, CancellationToken ct)
        {
            // Stopping the listener makes the pending GetContextAsync throw, which is turned into
            // a cancellation.
            using var _ = ct.Register(_oyente.Stop);
            for (;;)
            {
                HttpListenerContext c;
                try { c = await _oyente.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException)
                { throw new OperationCanceledException(ct); }

                var url = c.Request.Url?.ToString() ?? "";
                // `?code=` o `?error=`, nada más: lo demás recibe un 404 y se sigue esperando.
                var final = c.Request.QueryString["code"] is not null || c.Request.QueryString["error"] is not null;
                var cuerpo = Encoding.UTF8.GetBytes(final ? pagina : "");
                c.Response.StatusCode = final ? 200 : 404;
                c.Response.ContentType = "text/html; charset=utf-8";
                await c.Response.OutputStream.WriteAsync(cuerpo, ct);
                c.Response.Close();

                if (final) return url;
            }
        }

        /// <summary>
        /// Con el puerto cero el sistema elige uno entre los libres.
        /// </summary>
        static int PuertoLibre()
        {
            var oyente = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            oyente.Start();
            var puerto = ((IPEndPoint)oyente.LocalEndpoint).Port;
            oyente.Stop();
            // Port zero makes the system hand out a free port, which is read and then released.
            return puerto;
        }

        public void Dispose() => _oyente.Close();
    }

    static string Aleatorio(int bytes) => Base64Url(RandomNumberGenerator.GetBytes(bytes));

    static string Base64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
