/*
 * Sends every request to the cloud as a JSON POST with the action in the query string, attaching
 * the stored license as a Bearer token when the call is authenticated. LlamarEnBruto retries
 * connection failures, timeouts and 502/503/504 responses after doubling waits taken from
 * PoliticaReintentos. On a 401 it clears the stored license and raises LicenciaPerdida; any other
 * failed status becomes an ErrorNube through Traducir. Llamar adds typed deserialization on top
 * and reports unreadable bodies as a server error.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;

namespace JalsaTor.Nucleo;

/// <summary>Cómo se espera a reintentar. La espera va aparte para poder sustituirla en las pruebas y que no duerman de verdad.</summary>
public sealed record PoliticaReintentos(
    int Intentos = 4,
    double EsperaBase = 0.5,
    double EsperaMaxima = 20)
{
    public Func<TimeSpan, CancellationToken, Task> Dormir { get; init; } = Task.Delay;

    /// <summary>
    /// Doubles from EsperaBase on each attempt, capped at EsperaMaxima: with the defaults, attempt
    /// 1 waits 0.5 s, attempt 2 waits 1 s and attempt 3 waits 2 s, while attempt 7 would be 32 s
    /// and is capped to 20.
    /// </summary>
    internal double Espera(int intento) => Math.Min(EsperaMaxima, EsperaBase * Math.Pow(2, intento - 1));
}

/// <summary>
/// La única puerta por la que el programa habla con la nube.
/// </summary>
public sealed class ClienteApi
{
    /// <summary>La nube: URL de <i>app/</i>.</summary>
    public static readonly Uri Produccion = new("https://jalsator.com/api/app");

    internal static readonly JsonSerializerOptions Opciones = JsonApp.Default.Options;

    /// <summary>El código del error cuando la nube no llega a responder.</summary>
    public const string SinRespuesta = "sin_respuesta";

    private readonly Uri _api;
    private readonly IdentidadApp _identidad;
    private readonly IAlmacenLicencia _almacen;
    private readonly HttpClient _http;

    /// <remarks>Avisa cuando la nube rechaza la licencia (HTTP 401) y se ha borrado, para que vuelva a entrar.</remarks>
    public event Action? LicenciaPerdida;

    /// <summary>La política de reintentos.</summary>
    private readonly PoliticaReintentos _reintentos;

    public ClienteApi(Uri api, IdentidadApp identidad, IAlmacenLicencia almacen, HttpClient http, PoliticaReintentos? reintentos = null)
    {
        _api = api;
        _identidad = identidad;
        _almacen = almacen;
        _http = http;
        _reintentos = reintentos ?? new PoliticaReintentos();
    }

    /// <remarks>Hay licencia solo si el almacén devuelve una.</remarks>
    public bool HayLicencia => _almacen.Leer() is not null;

    public IdentidadApp Identidad => _identidad;
    public IAlmacenLicencia Almacen => _almacen;

    internal HttpClient Http => _http;

    internal async Task<T> Llamar<T>(string accion, JsonObject? campos, JsonTypeInfo<T> tipo, bool autenticada = true, CancellationToken ct = default)
    {
        var cuerpo = await LlamarEnBruto(accion, campos, autenticada, ct);
        // A body of literal null deserializes to null; throwing JsonException here sends it
        // through the same catch as malformed JSON.
        try { return JsonSerializer.Deserialize(cuerpo.AsSpan(), tipo) ?? throw new JsonException("null"); }
        catch (JsonException) { Registro.Escribir(accion + ": respuesta que no se entiende"); throw new ErrorNube(TipoError.Servidor, "respuesta", 0, null); }
    }

    internal async Task<byte[]> LlamarEnBruto(string accion, JsonObject? campos, bool autenticada = true, CancellationToken ct = default, bool reintentar = true)
    {
        var cuerpo = (campos ?? []).ToJsonString(Opciones);
        // The token is read once, before the loop, so every retry sends the same license.
        var token = autenticada ? _almacen.Leer() : null;

        // The loop has no exit condition: each pass returns the body, waits and continues, or
        // throws. With Intentos = 4 there are at most four sends.
        for (var intento = 1; ; intento++)
        {
            // A new message is built on every attempt because HttpClient will not send the same
            // request message twice.
            using var mensaje = new HttpRequestMessage(HttpMethod.Post, new Uri(_api, "?accion=" + accion));
            if (token is not null) mensaje.Headers.Authorization = new("Bearer", token);
            mensaje.Content = new StringContent(cuerpo, Encoding.UTF8, "application/json");

            HttpResponseMessage respuesta;
            // A TaskCanceledException without cancellation from the caller is treated as a timeout
            // and retried. A cancellation the caller requested is not caught and propagates
            // unchanged.
            try { respuesta = await _http.SendAsync(mensaje, ct); }
            catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
            {
                Registro.Escribir($"{accion}: {ex.Message}");
                if (reintentar && intento < _reintentos.Intentos)
                {
                    await _reintentos.Dormir(TimeSpan.FromSeconds(_reintentos.Espera(intento)), ct);
                    continue;
                }
                // Reached after the last attempt, or at once when reintentar is false. The status
                // is 0 because no response arrived.
                throw new ErrorNube(TipoError.SinRed, SinRespuesta, 0, null);
            }

            using (respuesta)
            {
                var datos = await respuesta.Content.ReadAsByteArrayAsync(ct);
                if (respuesta.IsSuccessStatusCode) return datos;

                var http = (int)respuesta.StatusCode;
                var codigo = "";
                JsonObject? json = null;
                // A body that is not a JSON object, or whose "error" is not a string, leaves
                // codigo empty instead of failing.
                try { json = JsonNode.Parse(datos.AsSpan()) as JsonObject; codigo = json?["error"]?.GetValue<string>() ?? ""; }
                catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }

                Registro.Escribir($"{accion}: {http} {codigo}");

                // A 502 carrying "no_enviado" is never retried; it falls through to Traducir and
                // becomes TipoError.NoEnviado.
                if (reintentar && http is 502 or 503 or 504 && codigo != "no_enviado" && intento < _reintentos.Intentos)
                {
                    await _reintentos.Dormir(TimeSpan.FromSeconds(_reintentos.Espera(intento)), ct);
                    continue;
                }

                // Only authenticated calls drop the license. A failed unauthenticated login, such
                // as a 401 with "codigo_mal", leaves the store untouched.
                if (http == 401 && autenticada)
                {
                    _almacen.Borrar();
                    LicenciaPerdida?.Invoke();
                }

                throw Traducir(http, codigo, json);
            }
        }
    }

    internal static ErrorNube Traducir(int status, string codigo, JsonObject? cuerpo)
    {
        // The switch takes the first match, so specific (status, code) pairs must stay above their
        // status wildcard. For example, (409, "estado") gives Estado, while (409, "otro") gives
        // Rechazado. A 503 ends in Servidor, because only 502 and 504 map to SinRed.
        var tipo = (status, codigo) switch
        {
            (502, "no_enviado") => TipoError.NoEnviado,   // 502: «no se ha ido ninguno», no «sin red»
            (401, "codigo_mal") or (400, "codigo") => TipoError.CodigoMal,
            (401, "token") => TipoError.Token,           // un «revocado» no es un «token mal pegado»
            (401, _) => TipoError.Licencia,              // la licencia que la nube no conoce: hay que volver a entrar
            (402, _) => TipoError.SinPlan,
            (429, _) => TipoError.Tope,
            (413, _) => TipoError.DemasiadoGrande,
            (422, _) => TipoError.Vacia,
            (409, "no_lista") => TipoError.NoLista,
            (409, "estado") => TipoError.Estado,
            (409, "cuenta_unida") => TipoError.CuentaUnida,
            (409, _) => TipoError.Rechazado,
            (404, "sin_transcripcion") => TipoError.Caducada,
            (404, _) => TipoError.NoExiste,
            (426, _) => TipoError.Actualizar,
            // los campos que el servidor rechaza
            (400, "para" or "nota" or "correo_desechable" or "reunionId" or "aMi" or "que" or "adjuntos" or "formato") => TipoError.Rechazado,
            (502, _) or (504, _) => TipoError.SinRed,
            _ => TipoError.Servidor,
        };
        // An empty code is replaced by the status, so a 500 without a JSON error field gives
        // "http_500".
        return new ErrorNube(tipo, codigo.Length == 0 ? $"http_{status}" : codigo, status, cuerpo);
    }
}
