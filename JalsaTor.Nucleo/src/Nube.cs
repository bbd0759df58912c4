using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalsaTor.Nucleo;

/// <summary>
/// Las llamadas del escritorio a su nube: reuniones, trozos de audio,
/// actas, transcripciones y exportables.
/// </summary>
public sealed class Nube
{
    private readonly ClienteApi api;
    private readonly CarpetaTrozos almacen;

    /// <summary>Lo más que puede pesar un trozo que se sube.</summary>
    public const int MaximoTrozo = 5 * 1024 * 1024;

    /// <summary>Cuántas veces se sube de nuevo si el cierre se queda corto.</summary>
    private const int RondasSubida = 3;

    public Nube(ClienteApi cliente, CarpetaTrozos carpeta)
    {
        api = cliente;
        almacen = carpeta;
    }

    public CarpetaTrozos Carpeta => almacen;

    public Task CrearReunion(Guid id, DateTimeOffset inicio, CancellationToken ct = default)
        => api.LlamarEnBruto(
            "reunion_crear",
            new JsonObject
            {
                ["reunionId"] = Id(id),
                ["titulo"] = "",
                ["inicio"] = inicio.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),
                ["borrarAudio"] = true,
                ["variante"] = api.Identidad.Variante,
            },
            autenticada: true, ct, reintentar: true);

    public async Task Subir(Trozo trozo, CancellationToken ct = default)
    {
        // This makes Subir idempotent: a chunk already marked uploaded costs no file read and no
        // network call.
        if (almacen.EstaSubido(trozo))
            return;

        if (!File.Exists(trozo.Archivo))
            throw new ErrorNube(TipoError.FaltaAudio);

        var datos = await File.ReadAllBytesAsync(trozo.Archivo, ct);
        // The limit is 5 * 1024 * 1024 = 5,242,880 bytes. A larger chunk is refused before any
        // request, with Servidor and "demasiado_grande".
        if (datos.Length > MaximoTrozo)
            throw new ErrorNube(TipoError.Servidor, "demasiado_grande");

        var pedir = new JsonObject
        {
            ["reunionId"] = Id(trozo.Reunion),
            ["pista"] = Pistas.Nombre(trozo.Pista),
            ["indice"] = trozo.Indice,
            ["segundos"] = Math.Round(trozo.Segundos, 3),
            ["bytes"] = datos.Length,
            ["sha256"] = Sha256(datos),
        };

        var listo = new JsonObject
        {
            ["reunionId"] = Id(trozo.Reunion),
            ["pista"] = Pistas.Nombre(trozo.Pista),
            ["indice"] = trozo.Indice,
        };

        try
        {
            // The checksum and byte count sent in the request are computed from the same bytes
            // that are later PUT, so they always match what is uploaded.
            await SubirFichero(datos, "trozo_url", pedir, "trozo_listo", listo, ct);
        }
        catch (ErrorNube e) when (EsTopeDeReunion(e))
        {
            // Only the meeting-cap error sets the over-cap flag. Other errors leave the flag and
            // the uploaded mark as they were.
            almacen.MarcarFueraDelTope(trozo, true);
            throw;
        }
        // A successful upload clears any earlier over-cap flag before the chunk is marked
        // uploaded.
        almacen.MarcarFueraDelTope(trozo, false);
        almacen.MarcarSubido(trozo);
    }

    /// <summary>
    /// Cierra la reunión. Si el cierre se queda corto, manda lo que falta y
    /// prueba de nuevo — pero solo unas pocas veces: un trozo que no entra
    /// nunca hace girar el bucle.
    /// </summary>
    public async Task Cerrar(Guid id, CancellationToken ct = default)
    {
        // Each round re-reads the chunk list and counts, since the previous round's uploads may
        // have changed them. The loop ends only by returning or throwing, never by running out.
        for (var ronda = 1; ; ronda++)
        {
            var trozos = almacen.Trozos(id);
            var cuentas = almacen.Cuentas(id);

            var recuento = new JsonObject
            {
                ["mic"] = cuentas[Pista.Mic],
                ["sistema"] = cuentas[Pista.Sistema],
            };

            try
            {
                var estado = await api.Llamar(
                    "reunion_cerrar",
                    new JsonObject
                    {
                        ["reunionId"] = Id(id),
                        ["segundos"] = Math.Round(almacen.Segundos(id), 1),
                        ["trozos"] = recuento,
                        ["capturas"] = 0,
                    },
                    JsonApp.Default.RespuestaEstado,
                    autenticada: true,
                    ct);

                // The meeting is marked closed as soon as the close call succeeds, before any
                // retry request. A failed retry does not undo that mark.
                almacen.Marcar(id, "cerrada");

                // A "fallida" state right after closing triggers one retry request. A Estado error
                // there is swallowed and the close still counts as done.
                if (estado.Estado == "fallida")
                {
                    try
                    {
                        await api.LlamarEnBruto(
                            "reunion_reintentar",
                            new JsonObject { ["reunionId"] = Id(id) },
                            autenticada: true,
                            ct,
                            reintentar: true);
                    }
                    catch (ErrorNube h) when (h.Tipo == TipoError.Estado)
                    {
                        // El servidor no deja reintentar en este estado: se deja como está.
                    }
                }
                return;
            }
            catch (ErrorNube e) when (e.Status == 409 && e.Codigo == "faltan")
            {
                // With RondasSubida at 3, at most two resend passes run. A third "faltan" answer
                // becomes Rechazado, so a chunk the server keeps refusing cannot spin the loop.
                if (ronda >= RondasSubida)
                    throw new ErrorNube(TipoError.Rechazado, "faltan");

                foreach (var (pista, indice) in Faltan(e.Cuerpo))
                {
                    // A chunk the server asks for that the local folder does not hold cannot be
                    // resent, so the whole close fails with FaltaAudio.
                    var trozo =
                        trozos.FirstOrDefault(t => t.Pista == pista && t.Indice == indice)
                        ?? throw new ErrorNube(TipoError.FaltaAudio);

                    // El servidor dice que este trozo no está; se quita la
                    // marca de subido para que se mande entero.
                    var marca = trozo.Archivo + ".subido";
                    // Subir returns early for chunks the folder reports as uploaded. The marker
                    // file is removed first so that this chunk is actually sent again.
                    if (File.Exists(marca))
                        File.Delete(marca);
                    await Subir(trozo, ct);
                }
            }
        }
    }

    /// <summary>¿Lo que dijo la puerta es que la reunión topó el máximo?</summary>
    public static bool EsTopeDeReunion(ErrorNube e)
        => e.Tipo == TipoError.Tope
           && e.Cuerpo?["tope"] is JsonValue v
           && v.TryGetValue<string>(out var d)
           && d == "segundosReunion";

    public async Task<ProgresoProcesado> Progreso(Guid id, CancellationToken ct = default)
    {
        var estado = await api.Llamar(
            "reunion_estado",
            new JsonObject { ["reunionId"] = Id(id) },
            JsonApp.Default.RespuestaEstado,
            autenticada: true,
            ct);

        // A finished state is recorded locally as "lista" as a side effect of polling.
        var avance = estado.Progreso();
        if (avance.Lista)
            almacen.Marcar(id, "lista");
        return avance;
    }

    public async Task<ActaLista> Acta(Guid id, CancellationToken ct = default)
    {
        var r = await api.Llamar(
            "acta",
            new JsonObject { ["reunionId"] = Id(id) },
            JsonApp.Default.RespuestaActa,
            autenticada: true,
            ct);
        return r.Acta;
    }

    /// <summary>Pide que vuelva a procesarse una reunión que salió mal.</summary>
    public Task Reintentar(Guid id, CancellationToken ct = default)
        => api.LlamarEnBruto(
            "reunion_reintentar",
            new JsonObject { ["reunionId"] = Id(id) },
            autenticada: true,
            ct,
            reintentar: true);

    /// <summary>Guarda lo que haya corregido en el acta y devuelve la versión que queda.</summary>
    public async Task<ActaLista?> GuardarActa(ActaLista acta, CancellationToken ct = default)
    {
        var r = await api.Llamar(
            "acta_guardar",
            new JsonObject { ["acta"] = JsonSerializer.SerializeToNode(acta, JsonApp.Default.ActaLista) },
            JsonApp.Default.RespuestaActa,
            autenticada: true,
            ct);
        return r.Acta;
    }

    /// <summary>
    /// Responde una pregunta del acta y devuelve el acta ya al día.
    /// </summary>
    public async Task<ActaLista?> Responder(Guid id, int indice, string respuesta, CancellationToken ct = default)
    {
        var r = await api.Llamar(
            "pregunta_responder",
            new JsonObject
            {
                ["reunionId"] = Id(id),
                ["indice"] = indice,
                ["respuesta"] = respuesta,
            },
            JsonApp.Default.RespuestaActa,
            autenticada: true,
            ct);
        return r.Acta;
    }

    /// <summary>
    /// Manda el acta por correo. <paramref name="para"/>: los correos a los que
    /// va este envío; con <paramref name="aMi"/>, también la cuenta. Hasta diez
    /// en total.
    ///
    /// <para>Si el servidor rechaza un envío solo a la cuenta por no tener
    /// destinatario, se vuelve a intentar con <paramref name="correoCuenta"/>
    /// como destinatario.</para></summary>
    public async Task<ResultadoEnvio> EnviarActa(
        Guid id, bool aMi, IReadOnlyList<string> para, string? nota, string? correoCuenta = null, CancellationToken ct = default, IReadOnlyList<Adjunto>? adjuntos = null)
    {
        // Sending with no recipients at all is refused locally with a 400 "para" error, the same
        // shape the server uses.
        if (!aMi && para.Count == 0)
            throw new ErrorNube(TipoError.Rechazado, "para", 400);
        // Only the explicit list is counted here. More than ten addresses in it is refused
        // whatever aMi is.
        if (para.Count > EnvioActa.MaximoPara)
            throw new ErrorNube(TipoError.Rechazado, "para", 400);

        JsonObject Cuerpo(bool conMi, IReadOnlyList<string> a)
            => EnvioActa.Cuerpo(Id(id), conMi, a, nota, adjuntos);

        byte[] datos;
        try
        {
            // The send call is made with retries turned off, unlike most calls in this class.
            datos = await api.LlamarEnBruto("acta_enviar", Cuerpo(aMi, para), true, ct, false);
        }
        // El servidor no sabe a dónde mandarlo: se manda al correo de la cuenta.
        catch (ErrorNube e) when (
            aMi && para.Count == 0 && e.Status == 400 && e.Codigo == "para" && !string.IsNullOrEmpty(correoCuenta))
        {
            // The fallback applies only to an account-only send the server could not address. The
            // account address is trimmed and lowercased and sent as the single explicit recipient,
            // with aMi off.
            datos = await api.LlamarEnBruto(
                "acta_enviar", Cuerpo(false, [correoCuenta.Trim().ToLowerInvariant()]), true, ct, false);
        }

        try
        {
            var r = JsonSerializer.Deserialize(datos, JsonApp.Default.RespuestaEnvio)
                ?? throw new JsonException("null");

            return new ResultadoEnvio(r.Enviados, r.Para ?? []);
        }
        catch (JsonException)
        {
            // El envío salió aunque la respuesta no se entienda: se cuenta lo que se pidió.
            Registro.Escribir("acta_enviar: respuesta que no se entiende");
            // This is the fallback count. With two addresses and aMi it is 3. With aMi and no
            // addresses it is 1. Max keeps it at least 1.
            var enviados = Math.Max(1, para.Count + (aMi ? 1 : 0));
            return new ResultadoEnvio(enviados, para);
        }
    }

    /// <summary>
    /// La transcripción lista, si hay. Va trozo a trozo: el servidor acota
    /// lo que devuelve de cada vez.
    /// </summary>
    public async Task<string?> Transcripcion(Guid id, CancellationToken ct = default)
    {
        var texto = new StringBuilder();
        var desde = 0;

        // Paging stops after 500 calls at most, returning whatever text has been gathered.
        for (var vuelta = 0; vuelta < 500; vuelta++)
        {
            var r = await api.Llamar(
                "transcripcion",
                new JsonObject { ["reunionId"] = Id(id), ["desde"] = desde },
                JsonApp.Default.RespuestaTranscripcion,
                autenticada: true,
                ct);

            // An expired transcript is reported as Caducada even if earlier pages were read.
            if (r.Caducada == true)
                throw new ErrorNube(TipoError.Caducada, "caducada");
            // No text on the first page means no transcript, so null is returned. On a later page
            // the text gathered so far is returned.
            if (r.Texto is null)
                return vuelta == 0 ? null : texto.ToString();

            texto.Append(r.Texto);
            // Paging stops when the server makes no progress (Hasta not past desde) or has reached
            // Total. This prevents an endless loop on a stuck cursor.
            if (r.Hasta <= desde || r.Hasta >= r.Total)
                break;
            desde = r.Hasta;
        }
        return texto.ToString();
    }

    /// <summary>
    /// Pide un exportable y devuelve sus bytes, que el servidor manda en
    /// base64. Si la combinación de qué y formato no vale, no se pide.
    /// </summary>
    public async Task<FicheroExportado> Exportar(Guid id, QueExportar que, FormatoExportar formato, CancellationToken ct = default)
    {
        // Invalid what/format pairs are rejected locally as 400 "formato", with no request made.
        if (!Exportacion.Vale(que, formato))
            throw new ErrorNube(TipoError.Rechazado, "formato", 400);

        var datos = await api.LlamarEnBruto(
            "exportar",
            new JsonObject
            {
                ["reunionId"] = Id(id),
                ["que"] = Exportacion.Clave(que),
                ["formato"] = Exportacion.Clave(formato),
            },
            autenticada: true,
            ct,
            reintentar: true);

        try
        {
            var r = JsonSerializer.Deserialize(datos, JsonApp.Default.RespuestaExportar)
                ?? throw new JsonException("null");
            // An empty base64 field, and base64 that decodes to zero bytes, are both treated as an
            // unreadable response. Either way the caller gets Servidor "respuesta".
            if (string.IsNullOrEmpty(r.Base64))
                throw new FormatException("vacío");
            var bytes = Convert.FromBase64String(r.Base64);
            if (bytes.Length == 0)
                throw new FormatException("vacío");
            // A missing name becomes an empty string and a missing type becomes
            // application/octet-stream.
            return new FicheroExportado(r.Nombre ?? "", r.Tipo ?? "application/octet-stream", bytes);
        }
        catch (Exception e) when (e is JsonException or FormatException)
        {
            Registro.Escribir("exportar: respuesta que no se entiende");
            throw new ErrorNube(TipoError.Servidor, "respuesta");
        }
    }

    /// <summary>
    /// El estado del audio de la reunión en el servidor, según
    /// <c>reunion_estado</c>.
    /// </summary>
    public async Task<EstadoAudioServidor> EstadoAudio(Guid id, CancellationToken ct = default)
    {
        var r = await api.Llamar(
            "reunion_estado",
            new JsonObject { ["reunionId"] = Id(id) },
            JsonApp.Default.RespuestaEstado,
            autenticada: true,
            ct);
        return r.Audio();
    }

    /// <summary>
    /// Conserva el audio de la reunión el plazo pedido y devuelve hasta
    /// cuándo queda.
    /// </summary>
    public async Task<DateTimeOffset?> ConservarAudio(Guid id, PlazoAudio plazo, CancellationToken ct = default)
    {
        var r = await api.Llamar(
            "audio_conservar",
            new JsonObject
            {
                ["reunionId"] = Id(id),
                ["dias"] = (int)plazo,
            },
            JsonApp.Default.RespuestaAudioConservado,
            autenticada: true,
            ct);
        return r.AudioCaduca;
    }

    /// <summary>
    /// Los enlaces de descarga del audio de la reunión, por pista y en orden.
    /// </summary>
    public async Task<AudioServidor> AudioDescargar(Guid id, CancellationToken ct = default)
    {
        var r = await api.Llamar(
            "audio_descargar",
            new JsonObject { ["reunionId"] = Id(id) },
            JsonApp.Default.RespuestaAudioDescarga,
            autenticada: true,
            ct);

        return new AudioServidor(r.Caduca, TrozosDescarga(r.Mic), TrozosDescarga(r.Sistema));
    }

    /// <summary>
    /// Baja el audio de la reunión y lo deja armado en <paramref name="destino"/>.
    /// </summary>
    public async Task DescargarAudio(Guid id, string destino, IDecodificadorAac decodificador, ICodificadorM4a codificador, IProgress<double>? progreso = null, CancellationToken ct = default)
    {
        var audio = await AudioDescargar(id, ct);
        await AudioDeLaReunion.Descargar(api.Http, audio, destino, decodificador, codificador, progreso, ct);
    }

    /// <summary>Pide al servidor que borre la reunión.</summary>
    public Task Borrar(Guid id, CancellationToken ct = default)
        => api.LlamarEnBruto(
            "reunion_borrar",
            new JsonObject { ["reunionId"] = Id(id) },
            autenticada: true,
            ct,
            reintentar: true);

    /// <summary>
    /// Sube <paramref name="datos"/> en tres pasos: el servidor dice dónde
    /// (<paramref name="pedir"/> con <paramref name="campos"/>), el fichero va
    /// tal cual a ese enlace, y el servidor lo confirma
    /// (<paramref name="confirmar"/> con <paramref name="listo"/>).
    /// </summary>
    private async Task SubirFichero(
        byte[] datos,
        string pedir,
        JsonObject campos,
        string confirmar,
        JsonObject listo,
        CancellationToken ct)
    {
        var sitio = await api.Llamar(pedir, campos, JsonApp.Default.RespuestaSubida, autenticada: true, ct);

        try
        {
            // Only an absolute https link is accepted. Anything else is handled like a malformed
            // response, and nothing is uploaded or confirmed.
            if (!Uri.TryCreate(sitio.Url, UriKind.Absolute, out var enlace)
                || enlace.Scheme != Uri.UriSchemeHttps)
                throw new JsonException("enlace");

            // The method from the server is uppercased before use, so "put" and "PUT" behave
            // alike.
            await Put(datos, enlace, sitio.Metodo.ToUpperInvariant(), sitio.Cabeceras, ct);

            // Confirmation runs only after the PUT returned success. A failed PUT leaves the chunk
            // unconfirmed.
            await api.LlamarEnBruto(confirmar, listo, autenticada: true, ct, reintentar: true);
        }
        catch (JsonException)
        {
            Registro.Escribir("subida: respuesta que no se entiende");
            throw new ErrorNube(TipoError.Servidor, "respuesta");
        }
    }

    private async Task Put(byte[] datos, Uri url, string metodo, Dictionary<string, string> cabeceras, CancellationToken ct)
    {
        using var peticion = new HttpRequestMessage(new HttpMethod(metodo), url)
        {
            Content = new ByteArrayContent(datos),
        };

        foreach (var (nombre, valor) in cabeceras)
        {
            // Headers the request refuses, such as Content-Type, are tried on the content instead.
            // If both refuse, the header is dropped.
            if (!peticion.Headers.TryAddWithoutValidation(nombre, valor))
                peticion.Content.Headers.TryAddWithoutValidation(nombre, valor);
        }

        try
        {
            using var respuesta = await api.Http.SendAsync(peticion, ct);
            if (!respuesta.IsSuccessStatusCode)
            {
                Registro.Escribir($"PUT de subida: {(int)respuesta.StatusCode}");
                throw new ErrorNube(TipoError.Rechazado, $"put_{(int)respuesta.StatusCode}");
            }
        }
        catch (Exception e) when (e is HttpRequestException or IOException
                                  || (e is TaskCanceledException && !ct.IsCancellationRequested))
        {
            throw new ErrorNube(TipoError.SinRed);
        }
    }

    // Siempre en mayúsculas.
    private static string Id(Guid id) => id.ToString().ToUpperInvariant();

    /// <summary>
    /// This yields 64 lowercase hex characters for any input, including an empty array.
    /// </summary>
    internal static string Sha256(byte[] datos)
        => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(datos));

    internal static IEnumerable<(Pista pista, int indice)> Faltan(JsonObject? cuerpo)
    {
        // With no "faltan" array, nothing is yielded. Entries with an unknown track or a
        // non-integer index are skipped one by one, not treated as errors.
        if (cuerpo?["faltan"] is not JsonArray lista)
            yield break;

        foreach (var elemento in lista.OfType<JsonObject>())
        {
            var pista = Pistas.Leer(elemento["pista"]?.GetValue<string>());
            if (pista is null)
                continue;
            if (elemento["indice"] is JsonValue v && v.TryGetValue<int>(out var indice))
                yield return (pista.Value, indice);
        }
    }

    internal static List<TrozoDescarga> TrozosDescarga(List<TrozoDescargaJson>? lista)
    {
        var trozos = new List<TrozoDescarga>();
        // Chunks are returned sorted by index whatever order the server used. A single non-https
        // link aborts the whole list.
        foreach (var t in (lista ?? []).OrderBy(t => t.Indice))
        {
            // Un enlace que no es https se rechaza, no se baja.
            if (!Uri.TryCreate(t.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps)
                throw new ErrorNube(TipoError.Servidor, "url");
            trozos.Add(new TrozoDescarga(t.Indice, t.Segundos, url));
        }
        return trozos;
    }
}
