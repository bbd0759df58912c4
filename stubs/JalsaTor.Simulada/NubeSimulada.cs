// STAND-IN: la nube de JalsaTor, para probar aquí el núcleo de punta a punta. No es la de verdad:
// guarda todo en memoria mientras vive y solo hace lo que el cliente le pide (las 27 acciones de
// ClienteApi, el PUT y el GET de los trozos). Escucha en 127.0.0.1, en un puerto libre, por HTTPS
// con un certificado que se hace al arrancar. Lleva dentro otros stand-ins: el buzón de los
// correos que manda, los inicios de sesión de Google y Microsoft (un id_token que nombra el
// correo) y el cobro, que dice que no se ha pagado: solo una llamada de la propia prueba da horas.
// El acta y la transcripción no las escribe una IA: salen de lo que se subió.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using JalsaTor.Nucleo;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace JalsaTor.Simulada;

/// <summary>Un correo que la nube mandó.</summary>
public sealed record Correo(IReadOnlyList<string> Para, string Asunto, string Texto, string? Nota, IReadOnlyList<string> Adjuntos);

public sealed class NubeSimulada : IAsyncDisposable
{
    public const string Web = "https://jalsator.com";
    private static readonly string[] Pasos = ["transcribir", "atribuir", "acta", "preguntas", "cerrar"];
    private static readonly string[] Productos = ["pro-mes", "pro-anual", "horas-5", "horas-10", "horas-25"];
    private const int Pagina = 40;

    private readonly WebApplication _app;
    private readonly Lock _cerrojo = new();
    private readonly Dictionary<string, CuentaNube> _cuentas = [];
    private readonly Dictionary<string, string> _codigos = [];
    private readonly Dictionary<string, (string Correo, bool Revocada)> _licencias = [];
    private readonly Dictionary<Guid, ReunionNube> _reuniones = [];
    private readonly Dictionary<string, (Guid Reunion, (string, int) Clave)> _subidas = [];
    private readonly Dictionary<string, (string Desafio, string Redireccion, string Correo)> _autorizados = [];
    private readonly List<Correo> _buzon = [];

    private NubeSimulada()
    {
        Certificado = HacerCertificado();
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(Certificado)));
        _app = builder.Build();
        _app.MapPost("/api/app", Atender);
        _app.MapPut("/subida/{clave}", Recibir);
        _app.MapGet("/audio/{clave}", Dar);
        _app.MapPost("/token", Canjear);
    }

    /// <summary>Arranca en un puerto libre de 127.0.0.1.</summary>
    public static async Task<NubeSimulada> Arrancar()
    {
        var nube = new NubeSimulada();
        await nube._app.StartAsync();
        nube.Base = new Uri(nube._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First());
        return nube;
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    public X509Certificate2 Certificado { get; }
    public Uri Base { get; private set; } = null!;
    public Uri Api => new(Base, "/api/app");
    /// <summary>Donde el inicio de sesión cambia el código por el id_token.</summary>
    public Uri Token => new(Base, "/token");

    /// <summary>Lo más que puede durar una pista de una reunión.</summary>
    public double SegundosReunion { get; set; } = 4 * 3600;

    public IReadOnlyList<Correo> Buzon { get { lock (_cerrojo) return [.. _buzon]; } }

    // --- Lo que solo pide la prueba -----------------------------------

    /// <summary>El cobro: la cuenta compra horas.</summary>
    public void DarHoras(string correo, int segundos) { lock (_cerrojo) CuentaDe(correo).SegundosExtra += segundos; }

    /// <summary>El usuario termina en el navegador la conexión de una IA.</summary>
    public void Conectar(string correo, string ia) { lock (_cerrojo) CuentaDe(correo).Conexiones[ia] = false; }

    /// <summary>La nube ya no sabe a qué correo mandar lo de la cuenta.</summary>
    public void OlvidarCorreo(string correo) { lock (_cerrojo) CuentaDe(correo).CorreoConocido = false; }

    /// <summary>Se pierde un trozo ya confirmado: el cierre lo pedirá de nuevo.</summary>
    public void PerderTrozo(Guid id, Pista pista, int indice) { lock (_cerrojo) _reuniones[id].Trozos.Remove((pista.Nombre(), indice)); }

    public void CaducarTranscripcion(Guid id) { lock (_cerrojo) _reuniones[id].TranscripcionCaducada = true; }

    public void BorrarAudio(Guid id) { lock (_cerrojo) _reuniones[id].AudioBorrado = true; }

    /// <summary>El próximo análisis de la reunión sale fallido; reintentarlo lo vuelve a hacer.</summary>
    public void FallarAnalisis(Guid id) { lock (_cerrojo) _reuniones[id].FallaraAnalisis = true; }

    /// <summary>
    /// El navegador y el usuario en la página de autorización: entra con <paramref name="correo"/>
    /// y da la dirección de vuelta, con su código y su estado.
    /// </summary>
    public string Autorizar(Uri autorizar, string correo)
    {
        var q = System.Web.HttpUtility.ParseQueryString(autorizar.Query);
        var codigo = Aleatorio();
        // A standard OAuth authorization server also reads client_id, response_type and
        // code_challenge_method, and checks redirect_uri against the registered addresses. This
        // one reads only code_challenge, redirect_uri and state, and accepts whatever redirect it
        // is given. The exchange at /token always checks the challenge as S256.
        lock (_cerrojo) _autorizados[codigo] = (q["code_challenge"]!, q["redirect_uri"]!, correo);
        return $"{q["redirect_uri"]}?code={codigo}&state={Uri.EscapeDataString(q["state"]!)}";
    }

    /// <summary>El id_token que da el inicio de sesión de fuera: sin firma, con el correo dentro.</summary>
    private static string IdToken(string correo)
        => $"{B64("""{"alg":"none"}""")}.{B64(new JsonObject { ["email"] = correo, ["email_verified"] = true }.ToJsonString())}.";

    // --- HTTP ------------------------------------------------------------

    private async Task Atender(HttpContext c)
    {
        JsonObject? campos = null;
        try { campos = await JsonNode.ParseAsync(c.Request.Body) as JsonObject; }
        catch (System.Text.Json.JsonException) { }
        var accion = c.Request.Query["accion"].ToString();
        int status = 200;
        JsonObject respuesta;
        try
        {
            lock (_cerrojo) respuesta = Responder(accion, campos ?? throw new Fallo(400, "cuerpo"), c.Request.Headers.Authorization.ToString());
        }
        catch (Fallo f) { (status, respuesta) = (f.Status, f.Cuerpo); }
        c.Response.StatusCode = status;
        c.Response.ContentType = "application/json";
        await c.Response.WriteAsync(respuesta.ToJsonString());
    }

    private async Task Recibir(HttpContext c, string clave)
    {
        using var memoria = new MemoryStream();
        await c.Request.Body.CopyToAsync(memoria);
        var datos = memoria.ToArray();
        lock (_cerrojo)
        {
            if (!_subidas.TryGetValue(clave, out var s) || !_reuniones.TryGetValue(s.Reunion, out var r)) { c.Response.StatusCode = 404; return; }
            var anuncio = r.Anunciados[s.Clave];
            if (datos.Length != anuncio.Bytes || Convert.ToHexStringLower(SHA256.HashData(datos)) != anuncio.Sha256) { c.Response.StatusCode = 400; return; }
            r.Subidos[s.Clave] = datos;
        }
    }

    private async Task Dar(HttpContext c, string clave)
    {
        byte[]? datos = null;
        lock (_cerrojo)
            if (_subidas.TryGetValue(clave, out var s) && _reuniones.TryGetValue(s.Reunion, out var r) && !r.AudioBorrado
                && r.Trozos.TryGetValue(s.Clave, out var t))
                datos = t.Datos;
        if (datos is null) { c.Response.StatusCode = 404; return; }
        await c.Response.Body.WriteAsync(datos);
    }

    private async Task Canjear(HttpContext c)
    {
        // A standard OAuth token endpoint requires grant_type=authorization_code and the client's
        // id. On success it answers with access_token, token_type and expires_in next to id_token.
        // This one ignores grant_type and client_id, checks only code, redirect_uri and
        // code_verifier, and returns just id_token.
        var form = await c.Request.ReadFormAsync();
        string? idToken = null;
        lock (_cerrojo)
            if (_autorizados.Remove(form["code"].ToString(), out var a)
                && a.Redireccion == form["redirect_uri"]
                && a.Desafio == B64(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))))
                idToken = IdToken(a.Correo);
        c.Response.StatusCode = idToken is null ? 400 : 200;
        c.Response.ContentType = "application/json";
        await c.Response.WriteAsync((idToken is null ? new JsonObject { ["error"] = "invalid_grant" } : new JsonObject { ["id_token"] = idToken }).ToJsonString());
    }

    // --- Las acciones ---------------------------------------------------

    private JsonObject Responder(string accion, JsonObject c, string autorizacion)
    {
        switch (accion)
        {
            case "codigo_pedir": return PedirCodigo(c);
            case "codigo_entrar":
                var correo = Correo(c);
                if (!_codigos.TryGetValue(correo, out var codigo) || codigo != Texto(c, "codigo").Trim()) throw new Fallo(401, "codigo_mal");
                _codigos.Remove(correo);
                return Entrada(CuentaDe(correo));
            case "google_entrar" or "microsoft_entrar":
                return Entrada(CuentaDe(CorreoDelToken(Texto(c, "idToken"))));
        }

        var cuenta = Autenticar(autorizacion);
        switch (accion)
        {
            case "yo": return new() { ["usuario"] = cuenta.Usuario(), ["derecho"] = cuenta.Derecho() };
            case "conectar_enlace": return Enlace($"/conectar/abrir?ia={Una(c, "ia", Cuenta.Ias)}&cuenta={cuenta.Id}");
            case "pago_enlace": return Enlace($"/pagar?producto={Una(c, "producto", Productos)}&cuenta={cuenta.Id}");
            case "pago_portal": return Enlace($"/portal?cuenta={cuenta.Id}");
            case "conexiones":
                return new() { ["conexiones"] = new JsonArray([.. cuenta.Conexiones.Select(x => new JsonObject
                    { ["ia"] = x.Key, ["nombre"] = x.Key, ["estado"] = x.Value ? "yaVeReuniones" : "conectadaSinUso" })]) };
            case "conexion_quitar": cuenta.Conexiones.Remove(Texto(c, "ia")); return [];
            case "cuenta_borrar":
                if (c["confirmar"]?.GetValue<bool>() != true) throw new Fallo(400, "confirmar");
                _cuentas.Remove(cuenta.Correo);
                foreach (var l in _licencias.Where(l => l.Value.Correo == cuenta.Correo).ToList()) _licencias.Remove(l.Key);
                foreach (var r in _reuniones.Values.Where(r => r.Cuenta == cuenta).ToList()) _reuniones.Remove(r.Id);
                return [];
            case "licencia_revocar":
                var licencia = autorizacion["Bearer ".Length..];
                _licencias[licencia] = (_licencias[licencia].Correo, true);
                return [];
            case "reunion_crear": return CrearReunion(c, cuenta);
        }

        var reunion = accion == "acta_guardar"
            ? Reunion(cuenta, c["acta"]?["id"]?.GetValue<string>())
            : Reunion(cuenta, Texto(c, "reunionId"));
        return accion switch
        {
            "trozo_url" => PedirSubida(reunion, c),
            "trozo_listo" => Confirmar(reunion, c),
            "reunion_cerrar" => Cerrar(reunion, c),
            "reunion_reintentar" => Reintentar(reunion),
            "reunion_estado" => Estado(Avanzar(reunion)),
            "acta" => new() { ["acta"] = Lista(reunion).Acta!.DeepClone() },
            "acta_guardar" => GuardarActa(Lista(reunion), (JsonObject)c["acta"]!),
            "pregunta_responder" => ResponderPregunta(Lista(reunion), c),
            "acta_enviar" => EnviarActa(Lista(reunion), c),
            "transcripcion" => Transcripcion(Lista(reunion), c),
            "exportar" => Exportar(Lista(reunion), c),
            "audio_conservar" => ConservarAudio(Lista(reunion), c),
            "audio_descargar" => DescargarAudio(reunion),
            "reunion_borrar" => BorrarReunion(reunion),
            _ => throw new Fallo(404, "accion"),
        };
    }

    private JsonObject PedirCodigo(JsonObject c)
    {
        var correo = Correo(c);
        var codigo = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        _codigos[correo] = codigo;
        var ingles = c["idioma"]?.GetValue<string>() == "en";
        Mandar([correo], ingles ? "Your JalsaTor code" : "Tu código de JalsaTor",
            (ingles ? "Your code: " : "Tu código: ") + codigo, null, []);
        return [];
    }

    private JsonObject Entrada(CuentaNube cuenta)
    {
        var licencia = "lic_" + Aleatorio();
        _licencias[licencia] = (cuenta.Correo, false);
        return new() { ["licencia"] = licencia, ["usuario"] = cuenta.Usuario(), ["derecho"] = cuenta.Derecho() };
    }

    private CuentaNube Autenticar(string autorizacion)
    {
        if (!autorizacion.StartsWith("Bearer ") || !_licencias.TryGetValue(autorizacion["Bearer ".Length..], out var l)
            || !_cuentas.TryGetValue(l.Correo, out var cuenta))
            throw new Fallo(401, "licencia");
        if (l.Revocada) throw new Fallo(401, "token");
        return cuenta;
    }

    private JsonObject CrearReunion(JsonObject c, CuentaNube cuenta)
    {
        if (!Guid.TryParse(Texto(c, "reunionId"), out var id)) throw new Fallo(400, "reunionId");
        if (_reuniones.TryGetValue(id, out var ya)) return ya.Cuenta == cuenta ? [] : throw new Fallo(404, "reunion");
        if (cuenta.SegundosQuedan <= 0) throw new Fallo(402, "sin_horas");
        var inicio = DateTimeOffset.TryParse(c["inicio"]?.GetValue<string>(), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var i) ? i : DateTimeOffset.UtcNow;
        _reuniones[id] = new ReunionNube(id, Texto(c, "reunionId"), cuenta, inicio);
        return [];
    }

    private JsonObject PedirSubida(ReunionNube r, JsonObject c)
    {
        var clave = ClaveTrozo(c);
        var segundos = c["segundos"]?.GetValue<double>() ?? 0;
        var bytes = c["bytes"]?.GetValue<int>() ?? -1;
        var sha = Texto(c, "sha256");
        if (bytes is < 1 or > Nube.MaximoTrozo) throw new Fallo(413, "bytes");
        if (sha.Length != 64) throw new Fallo(400, "sha256");
        if (r.Trozos.Where(t => t.Key.Item1 == clave.Item1 && t.Key != clave).Sum(t => t.Value.Segundos) + segundos > SegundosReunion)
        {
            r.FueraDelTope.Add(clave);
            throw new Fallo(429, "tope", new() { ["tope"] = "segundosReunion" });
        }
        if (r.Cerrada) throw new Fallo(409, "estado");
        r.Anunciados[clave] = (bytes, sha, segundos);
        var subida = $"{r.Id:N}-{clave.Item1}-{clave.Item2}";
        _subidas[subida] = (r.Id, clave);
        return new()
        {
            ["url"] = new Uri(Base, "/subida/" + subida).ToString(),
            ["metodo"] = "PUT",
            ["cabeceras"] = new JsonObject { ["Content-Type"] = "audio/aac" },
        };
    }

    private static JsonObject Confirmar(ReunionNube r, JsonObject c)
    {
        var clave = ClaveTrozo(c);
        if (r.Subidos.Remove(clave, out var datos))
        {
            r.Trozos[clave] = (datos, r.Anunciados[clave].Segundos);
            r.FueraDelTope.Remove(clave);
        }
        else if (!r.Trozos.ContainsKey(clave)) throw new Fallo(409, "sin_subir");
        return [];
    }

    /// <summary>
    /// Cierra si llegó todo lo que el cliente dice tener; si no, pide lo anunciado que no llegó.
    /// Cerrar otra vez una cerrada da su estado.
    /// </summary>
    private static JsonObject Cerrar(ReunionNube r, JsonObject c)
    {
        var faltan = new JsonArray();
        foreach (var pista in new[] { "mic", "sistema" })
        {
            var cuenta = c["trozos"]?[pista]?.GetValue<int>() ?? 0;
            if (r.Trozos.Keys.Count(k => k.Item1 == pista) >= cuenta) continue;
            foreach (var k in r.Anunciados.Keys.Where(k => k.Item1 == pista && !r.Trozos.ContainsKey(k) && !r.FueraDelTope.Contains(k)).Order())
                faltan.Add(new JsonObject { ["pista"] = k.Item1, ["indice"] = k.Item2 });
        }
        if (faltan.Count > 0) throw new Fallo(409, "faltan", new() { ["faltan"] = faltan });
        if (!r.Cerrada) (r.Cerrada, r.Hechos) = (true, 0);
        return Estado(r);
    }

    private static JsonObject Reintentar(ReunionNube r)
    {
        if (r.Fallo is null || r.Trozos.Count == 0) throw new Fallo(409, "estado");
        (r.Fallo, r.Hechos) = (null, 0);
        return [];
    }

    /// <summary>Cada vez que se pregunta, el procesado da un paso; al acabar, el acta sale de lo subido.</summary>
    private ReunionNube Avanzar(ReunionNube r)
    {
        if (!r.Cerrada || r.Fallo is not null || r.ListaEn is not null) return r;
        if (++r.Hechos < Pasos.Length) return r;
        if (r.Trozos.Count == 0) { (r.Fallo, r.Hechos) = ("vacia", 0); return r; }
        if (r.FallaraAnalisis) { (r.Fallo, r.Hechos, r.FallaraAnalisis) = ("analisis", 0, false); return r; }
        r.ListaEn = DateTimeOffset.UtcNow;
        r.Acta = HacerActa(r);
        r.Cuenta.Gastar((int)Math.Ceiling(r.Segundos));
        foreach (var ia in r.Cuenta.Conexiones.Keys.ToList()) r.Cuenta.Conexiones[ia] = true;
        return r;
    }

    private static JsonObject Estado(ReunionNube r)
    {
        var estado = new JsonObject();
        if (!r.Cerrada) estado["estado"] = "abierta";
        else if (r.Fallo is { } fallo) { estado["estado"] = "fallida"; estado["fallo"] = new JsonObject { ["motivo"] = fallo }; }
        else if (r.ListaEn is { } lista)
        {
            estado["estado"] = "lista";
            estado["hechos"] = new JsonArray([.. Pasos.Select(p => JsonValue.Create(p))]);
            estado["actaLista"] = true;
            estado["listaEn"] = lista;
            estado["audioCaduca"] = lista.AddDays(r.Dias);
            estado["audioBorrado"] = r.AudioBorrado;
        }
        else
        {
            estado["estado"] = "procesando";
            estado["hechos"] = new JsonArray([.. Pasos.Take(r.Hechos).Select(p => JsonValue.Create(p))]);
            estado["enCurso"] = Pasos[r.Hechos];
        }
        return estado;
    }

    private static ReunionNube Lista(ReunionNube r) => r.Acta is null ? throw new Fallo(409, "no_lista") : r;

    private static JsonObject HacerActa(ReunionNube r)
    {
        int mic = r.Trozos.Keys.Count(k => k.Item1 == "mic"), sistema = r.Trozos.Keys.Count(k => k.Item1 == "sistema");
        var duracion = Duracion(r.Segundos);
        var acciones = new JsonArray(new JsonObject { ["texto"] = $"Repasar los {duracion} grabados", ["responsable"] = r.Cuenta.Correo, ["hecha"] = false });
        if (sistema == 0) acciones.Add(new JsonObject { ["texto"] = "Comprobar el sonido del equipo: no llegó nada", ["responsable"] = null, ["hecha"] = false });
        var acta = new JsonObject
        {
            ["id"] = r.Clave,
            ["titulo"] = $"Reunión del {r.Inicio.UtcDateTime:yyyy-MM-dd HH:mm}",
            ["fecha"] = r.Inicio,
            ["resumen"] = $"{duracion} de audio en {r.Trozos.Count} trozos: {mic} del micrófono y {sistema} del sistema.",
            ["decisiones"] = new JsonArray(),
            ["acciones"] = acciones,
            ["preguntas"] = new JsonArray($"¿Qué se decidió en los {duracion}?", "¿Quién lleva cada acción?"),
        };
        acta["markdown"] = Markdown(acta);
        return acta;
    }

    private static string Markdown(JsonObject acta)
    {
        var md = new StringBuilder($"# {acta["titulo"]}\n\n{acta["resumen"]}\n");
        void Lista(string titulo, IEnumerable<string> lineas)
        {
            md.Append($"\n## {titulo}\n\n");
            foreach (var l in lineas) md.Append($"- {l}\n");
        }
        Lista("Decisiones", acta["decisiones"]!.AsArray().Select(d => d!.GetValue<string>()));
        Lista("Acciones", acta["acciones"]!.AsArray().Select(a => (a!["hecha"]!.GetValue<bool>() ? "[x] " : "[ ] ") + a["texto"]));
        Lista("Preguntas", acta["preguntas"]!.AsArray().Select(p => p!.GetValue<string>()));
        return md.ToString();
    }

    private static JsonObject GuardarActa(ReunionNube r, JsonObject acta)
    {
        var nueva = (JsonObject)acta.DeepClone();
        nueva["id"] = r.Clave;
        nueva["markdown"] = Markdown(nueva);
        r.Acta = nueva;
        return new() { ["acta"] = nueva.DeepClone() };
    }

    /// <summary>La respuesta pasa a las decisiones; las preguntas se quedan donde estaban.</summary>
    private static JsonObject ResponderPregunta(ReunionNube r, JsonObject c)
    {
        var preguntas = r.Acta!["preguntas"]!.AsArray();
        var indice = c["indice"]?.GetValue<int>() ?? -1;
        var respuesta = Texto(c, "respuesta").Trim();
        if (indice < 0 || indice >= preguntas.Count) throw new Fallo(400, "indice");
        if (respuesta.Length == 0) throw new Fallo(400, "respuesta");
        r.Acta["decisiones"]!.AsArray().Add($"{preguntas[indice]} {respuesta}");
        r.Acta["markdown"] = Markdown(r.Acta);
        return new() { ["acta"] = r.Acta.DeepClone() };
    }

    private JsonObject EnviarActa(ReunionNube r, JsonObject c)
    {
        var para = (c["para"] as JsonArray ?? []).Select(p => p?.GetValue<string>() ?? "").ToList();
        var nota = c["nota"]?.GetValue<string>();
        if (para.Count > EnvioActa.MaximoPara || para.Any(p => !EnvioActa.EsCorreo(p))) throw new Fallo(400, "para");
        if (nota?.Length > EnvioActa.MaximaNota) throw new Fallo(400, "nota");
        var adjuntos = new List<string>();
        foreach (var a in c["adjuntos"] as JsonArray ?? [])
        {
            var (que, formato) = (a?["que"]?.GetValue<string>(), a?["formato"]?.GetValue<string>());
            if (!PareValido(que, formato)) throw new Fallo(400, "adjuntos");
            adjuntos.Add(Nombre(r, que!, formato!));
        }
        if (c["aMi"]?.GetValue<bool>() == true && r.Cuenta.CorreoConocido) para.Insert(0, r.Cuenta.Correo);
        para = [.. para.Distinct()];
        if (para.Count == 0) throw new Fallo(400, "para");
        Mandar(para, r.Acta!["titulo"]!.GetValue<string>(), r.Acta["markdown"]!.GetValue<string>(), nota, adjuntos);
        return new() { ["enviados"] = para.Count, ["para"] = new JsonArray([.. para.Select(p => JsonValue.Create(p))]) };
    }

    private static string TextoTranscripcion(ReunionNube r)
        => string.Concat(r.Trozos.OrderBy(t => t.Key.Item2).ThenBy(t => t.Key.Item1).Select(t =>
            $"{(t.Key.Item1 == "mic" ? "Micrófono" : "Sistema")}: minuto {t.Key.Item2 + 1}, {t.Value.Segundos:F1} s de audio.\n"));

    private static JsonObject Transcripcion(ReunionNube r, JsonObject c)
    {
        if (r.TranscripcionCaducada) return new() { ["texto"] = null, ["caducada"] = true };
        var texto = TextoTranscripcion(r);
        var desde = Math.Clamp(c["desde"]?.GetValue<int>() ?? 0, 0, texto.Length);
        var hasta = Math.Min(texto.Length, desde + Pagina);
        return new() { ["texto"] = texto[desde..hasta], ["total"] = texto.Length, ["desde"] = desde, ["hasta"] = hasta };
    }

    /// <summary>md y txt, de verdad; pdf y docx no se maquetan: un fichero que dice lo que habría dentro.</summary>
    private static JsonObject Exportar(ReunionNube r, JsonObject c)
    {
        var (que, formato) = (Texto(c, "que"), Texto(c, "formato"));
        if (!PareValido(que, formato)) throw new Fallo(400, "formato");
        var texto = que == "acta" ? r.Acta!["markdown"]!.GetValue<string>() : TextoTranscripcion(r);
        if (formato is "pdf" or "docx") texto = $"[{formato} de la nube simulada]\n{texto}";
        return new()
        {
            ["nombre"] = Nombre(r, que, formato),
            ["tipo"] = formato switch { "pdf" => "application/pdf", "docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document", "md" => "text/markdown", _ => "text/plain" },
            ["base64"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(texto)),
        };
    }

    private static JsonObject ConservarAudio(ReunionNube r, JsonObject c)
    {
        var dias = c["dias"]?.GetValue<int>() ?? 0;
        if (!Enum.IsDefined((PlazoAudio)dias)) throw new Fallo(400, "dias");
        if (r.AudioBorrado) throw new Fallo(409, "estado");
        r.Dias = dias;
        return new() { ["audioCaduca"] = r.ListaEn!.Value.AddDays(dias) };
    }

    private JsonObject DescargarAudio(ReunionNube r)
    {
        JsonArray Pista(string pista) => r.AudioBorrado ? [] : new JsonArray([.. r.Trozos.Where(t => t.Key.Item1 == pista).OrderBy(t => t.Key.Item2)
            .Select(t => new JsonObject
            {
                ["indice"] = t.Key.Item2,
                ["segundos"] = t.Value.Segundos,
                ["url"] = new Uri(Base, $"/audio/{r.Id:N}-{pista}-{t.Key.Item2}").ToString(),
            })]);
        return new() { ["caduca"] = r.ListaEn?.AddDays(r.Dias), ["mic"] = Pista("mic"), ["sistema"] = Pista("sistema") };
    }

    private JsonObject BorrarReunion(ReunionNube r)
    {
        _reuniones.Remove(r.Id);
        return [];
    }

    // --- De ayuda --------------------------------------------------------

    private void Mandar(IReadOnlyList<string> para, string asunto, string texto, string? nota, IReadOnlyList<string> adjuntos)
        => _buzon.Add(new Correo(para, asunto, texto, nota, adjuntos));

    private CuentaNube CuentaDe(string correo)
    {
        correo = correo.Trim().ToLowerInvariant();
        if (!_cuentas.TryGetValue(correo, out var cuenta)) _cuentas[correo] = cuenta = new CuentaNube(correo);
        return cuenta;
    }

    private ReunionNube Reunion(CuentaNube cuenta, string? id)
        => Guid.TryParse(id, out var g) && _reuniones.TryGetValue(g, out var r) && r.Cuenta == cuenta ? r : throw new Fallo(404, "reunion");

    private static string CorreoDelToken(string idToken)
    {
        try
        {
            var partes = idToken.Split('.');
            var carga = Convert.FromBase64String(partes[1].Replace('-', '+').Replace('_', '/').PadRight((partes[1].Length + 3) / 4 * 4, '='));
            var correo = JsonNode.Parse(carga)?["email"]?.GetValue<string>();
            if (correo is not null && EnvioActa.EsCorreo(correo)) return correo;
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException or System.Text.Json.JsonException or InvalidOperationException) { }
        throw new Fallo(401, "token");
    }

    private static string Correo(JsonObject c)
    {
        var correo = Texto(c, "correo").Trim().ToLowerInvariant();
        return EnvioActa.EsCorreo(correo) ? correo : throw new Fallo(400, "correo");
    }

    private static bool PareValido(string? que, string? formato)
        => (que, formato) is ("acta", "pdf" or "docx" or "md") or ("transcripcion", "pdf" or "docx" or "txt");

    private static string Nombre(ReunionNube r, string que, string formato)
        => $"{(que == "acta" ? "" : "Transcripción - ")}{r.Acta!["titulo"]}.{formato}";

    private static (string, int) ClaveTrozo(JsonObject c)
        => (Pistas.Leer(c["pista"]?.GetValue<string>()) ?? throw new Fallo(400, "pista")).Nombre() is var p
           && c["indice"]?.GetValue<int>() is int i and >= 0 ? (p, i) : throw new Fallo(400, "indice");

    private static string Texto(JsonObject c, string campo)
        => c[campo] is JsonValue v && v.TryGetValue<string>(out var s) ? s : throw new Fallo(400, campo);

    private static string Una(JsonObject c, string campo, string[] validas)
        => validas.Contains(Texto(c, campo)) ? Texto(c, campo) : throw new Fallo(400, campo);

    private static JsonObject Enlace(string ruta) => new() { ["url"] = Web + ruta };

    private static string Duracion(double segundos) => segundos >= 60 ? $"{segundos / 60:F0} min" : $"{segundos:F0} s";

    private static string Aleatorio() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    private static string B64(string texto) => B64(Encoding.UTF8.GetBytes(texto));

    private static string B64(byte[] datos) => Convert.ToBase64String(datos).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static X509Certificate2 HacerCertificado()
    {
        using var rsa = RSA.Create(2048);
        var pedido = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var nombres = new SubjectAlternativeNameBuilder();
        nombres.AddIpAddress(IPAddress.Loopback);
        pedido.CertificateExtensions.Add(nombres.Build());
        using var hecho = pedido.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        return X509CertificateLoader.LoadPkcs12(hecho.Export(X509ContentType.Pfx), null);
    }

    private sealed class Fallo(int status, string error, JsonObject? mas = null) : Exception(error)
    {
        public int Status { get; } = status;
        public JsonObject Cuerpo { get; } = Unir(error, mas);

        private static JsonObject Unir(string error, JsonObject? mas)
        {
            var cuerpo = new JsonObject { ["error"] = error };
            foreach (var (k, v) in mas ?? []) cuerpo[k] = v?.DeepClone();
            return cuerpo;
        }
    }

    private sealed class CuentaNube(string correo)
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string Correo { get; } = correo;
        public bool CorreoConocido { get; set; } = true;
        public string Plan { get; } = "gratis";
        public int SegundosIncluidos { get; }
        public int SegundosUsados { get; set; }
        public int SegundosExtra { get; set; }
        /// <summary>Cada IA conectada, y si ya ha visto alguna reunión.</summary>
        public Dictionary<string, bool> Conexiones { get; } = [];
        public int SegundosQuedan => Math.Max(0, SegundosIncluidos - SegundosUsados) + SegundosExtra;

        /// <summary>Lo que pasa de las horas incluidas sale de las extra.</summary>
        public void Gastar(int segundos)
        {
            SegundosExtra = Math.Max(0, SegundosExtra - Math.Max(0, segundos - Math.Max(0, SegundosIncluidos - SegundosUsados)));
            SegundosUsados += segundos;
        }

        public JsonObject Usuario() => new() { ["id"] = Id, ["correo"] = Correo, ["nombre"] = null, ["idioma"] = null, ["guardarTranscripcion"] = true };

        public JsonObject Derecho() => new()
        {
            ["plan"] = Plan, ["segundosIncluidos"] = SegundosIncluidos, ["segundosUsados"] = SegundosUsados,
            ["segundosExtra"] = SegundosExtra, ["funciones"] = new JsonArray(), ["prueba"] = null,
        };
    }

    private sealed class ReunionNube(Guid id, string clave, CuentaNube cuenta, DateTimeOffset inicio)
    {
        public Guid Id { get; } = id;
        public string Clave { get; } = clave;
        public CuentaNube Cuenta { get; } = cuenta;
        public DateTimeOffset Inicio { get; } = inicio;
        public Dictionary<(string, int), (int Bytes, string Sha256, double Segundos)> Anunciados { get; } = [];
        public Dictionary<(string, int), byte[]> Subidos { get; } = [];
        public Dictionary<(string, int), (byte[] Datos, double Segundos)> Trozos { get; } = [];
        public HashSet<(string, int)> FueraDelTope { get; } = [];
        public bool Cerrada { get; set; }
        public int Hechos { get; set; }
        public string? Fallo { get; set; }
        public DateTimeOffset? ListaEn { get; set; }
        public JsonObject? Acta { get; set; }
        public int Dias { get; set; } = 1;
        public bool AudioBorrado { get; set; }
        public bool TranscripcionCaducada { get; set; }
        public bool FallaraAnalisis { get; set; }
        /// <summary>Lo que dura la reunión: la pista más larga.</summary>
        public double Segundos => Trozos.GroupBy(t => t.Key.Item1).Select(g => g.Sum(t => t.Value.Segundos)).DefaultIfEmpty(0).Max();
    }
}
