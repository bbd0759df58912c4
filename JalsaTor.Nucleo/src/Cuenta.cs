using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalsaTor.Nucleo;

/// <summary>
/// La cuenta — entrar con el código del correo (<c>codigo_pedir</c> + <c>codigo_entrar</c>), con Google o con Microsoft, y los enlaces de pago y de conexión.
/// </summary>
public sealed class Cuenta(ClienteApi cliente)
{
    private const string Web = "https://jalsator.com";

    public Usuario? Usuario { get; private set; }
    public Derecho? Derecho { get; private set; }
    public bool Dentro => cliente.HayLicencia;

    /// <summary><c>codigo_pedir</c>: la nube pone el código y lo manda al correo. El idioma de los correos va en el cuerpo.</summary>
    public Task PedirCodigo(string correo, CancellationToken ct = default) =>
        cliente.LlamarEnBruto("codigo_pedir", new JsonObject { ["correo"] = correo.Trim(), ["idioma"] = Idioma.Codigo }, autenticada: false, ct);

    /// <summary><c>codigo_entrar</c>: la licencia al almacén, el usuario y el derecho en la clase.</summary>
    public Task Entrar(string correo, string codigo, CancellationToken ct = default) =>
        EntrarCon("codigo_entrar", new() { ["correo"] = correo.Trim(), ["codigo"] = codigo.Trim() }, ct);

    /// <summary><c>google_entrar</c>: el token que saca el navegador; el escritorio no verifica nada.</summary>
    public Task EntrarConGoogle(string idToken, CancellationToken ct = default) =>
        EntrarCon("google_entrar", new() { ["idToken"] = idToken }, ct);

    /// <summary><c>microsoft_entrar</c>: el mismo viaje con el <i>idToken</i> de Microsoft.</summary>
    public Task EntrarConMicrosoft(string idToken, CancellationToken ct = default) =>
        EntrarCon("microsoft_entrar", new() { ["idToken"] = idToken }, ct);

    /// <remarks>El aparato, la variante, la build y el idioma van siempre.</remarks>
    private async Task EntrarCon(string accion, JsonObject campos, CancellationToken ct)
    {
        campos["aparato"] = cliente.Identidad.Aparato;
        campos["variante"] = cliente.Identidad.Variante;
        campos["build"] = cliente.Identidad.Build;
        campos["idioma"] = Idioma.Codigo;   // siempre

        // Sign-in calls go out unauthenticated, so a 401 here never clears an existing licence.
        var respuesta = await cliente.Llamar(accion, campos, JsonApp.Default.RespuestaEntrar, autenticada: false, ct);
        // Una respuesta sin licencia no mete en sesión.
        if (respuesta.Licencia.Length == 0) throw new ErrorNube(TipoError.Servidor, "sin_licencia", 0, null);
        // The licence is stored before the user and right are set, so Dentro is already true when
        // they appear.
        cliente.Almacen.Guardar(respuesta.Licencia);
        Usuario = respuesta.Usuario;
        Derecho = respuesta.Derecho;
    }

    /// <summary>El usuario y el derecho se refrescan llamando a <i>yo</i>.</summary>
    public async Task Refrescar(CancellationToken ct = default)
    {
        var respuesta = await cliente.Llamar("yo", null, JsonApp.Default.RespuestaYo, ct: ct);
        Usuario = respuesta.Usuario;
        Derecho = respuesta.Derecho;
    }

    /// <summary>
    /// El enlace para conectar una IA; si la nube no lo da, el de siempre.
    /// </summary>
    public async Task<Uri> EnlaceConectar(string ia, CancellationToken ct = default)
    {
        // Built up front so that any ErrorNube from the cloud, including a link on the wrong host,
        // falls back to it.
        var deSiempre = new Uri(Web + "/conectar/abrir?ia=" + Uri.EscapeDataString(ia));
        try
        {
            return await Enlace("conectar_enlace", new JsonObject { ["ia"] = ia }, ct);
        }
        // La respuesta no llegaba o no traía enlace — la base de siempre y a dejar rastro.
        catch (ErrorNube ex) { Registro.Escribir($"conectar_enlace {ia}: {ex.Message}"); return deSiempre; }
    }

    /// <summary>El enlace de pago y el del portal.</summary>
    public Task<Uri> EnlacePago(string producto, CancellationToken ct = default) => Enlace("pago_enlace", new() { ["producto"] = producto }, ct);
    public Task<Uri> EnlacePortal(CancellationToken ct = default) => Enlace("pago_portal", [], ct);

    /// <remarks>Solo vale una dirección https del propio dominio.</remarks>
    private async Task<Uri> Enlace(string accion, JsonObject campos, CancellationToken ct)
    {
        string? url = null; try
        {
            var cuerpo = await cliente.LlamarEnBruto(accion, campos, ct: ct);
            // A missing "url" or one that is not a string gives null and ends in the same
            // rejection below.
            url = JsonNode.Parse(cuerpo)?["url"]?.GetValue<string>();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { url = null; }
        // Only an absolute https address on the same host as Web is accepted; anything else throws
        // ErrorNube with code "url".
        if (Uri.TryCreate(url, UriKind.Absolute, out var enlace) && enlace.Scheme == Uri.UriSchemeHttps && enlace.Host == new Uri(Web).Host)
            return enlace;
        Registro.Escribir($"{accion}: dirección que no es de jalsator.com");
        throw new ErrorNube(TipoError.Servidor, "url", 0, null);
    }

    public static readonly string[] Ias = ["claude", "chatgpt", "cursor"];
    public static readonly string[] Productos = ["pro-mes", "pro-anual", "horas-5", "horas-10", "horas-25"];

    /// <summary><c>conexiones</c>: la lista de las IAs conectadas.</summary>
    public async Task<List<ConexionIa>> Conexiones(CancellationToken ct = default)
    {
        var r = await cliente.Llamar("conexiones", [], JsonApp.Default.RespuestaConexiones, ct: ct);
        return r.Conexiones;
    }

    public Task QuitarConexion(string ia, CancellationToken ct = default) =>
        cliente.LlamarEnBruto("conexion_quitar", new() { ["ia"] = ia }, ct: ct);

    /// <summary>El mejor estado de una IA entre sus conexiones; sin conexión, sin conectar.</summary>
    public static EstadoIa Estado(IEnumerable<ConexionIa> conexiones, string ia) =>
        conexiones.Where(c => c.Ia == ia).Select(c => c.Estado switch
        {
            "yaVeReuniones" => EstadoIa.YaVeReuniones,
            "conectadaSinUso" => EstadoIa.ConectadaSinUso,
            _ => EstadoIa.SinConectar,
        }).DefaultIfEmpty(EstadoIa.SinConectar).Max();

    /// <summary>Cuántas IAs ya ven reuniones.</summary>
    public static int CuantasVen(IReadOnlyList<ConexionIa> conexiones)
        => Ias.Count(ia => Estado(conexiones, ia) == EstadoIa.YaVeReuniones);

    /// <summary>Borrar la cuenta en la nube y olvidar la licencia.</summary>
    public async Task BorrarCuenta(CancellationToken ct = default)
    {
        // The licence is forgotten only after the cloud confirms the deletion; if the call throws,
        // the session stays.
        await cliente.LlamarEnBruto("cuenta_borrar", new() { ["confirmar"] = true }, ct: ct);
        cliente.Almacen.Borrar();
        Usuario = null;
        Derecho = null;
    }

    /// <summary>«Cerrar sesión»: se revoca la licencia en la nube (<c>licencia_revocar</c>) y, aunque falle, se olvida aquí.</summary>
    public async Task Salir(CancellationToken ct = default)
    {
        // Any cloud error is ignored so sign-out always clears the local licence and state.
        try { await cliente.LlamarEnBruto("licencia_revocar", new(), ct: ct); }
        catch (ErrorNube) { }
        cliente.Almacen.Borrar();
        Usuario = null;
        Derecho = null;
    }
}
