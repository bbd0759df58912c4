/*
 * Unit tests for the core pieces that need no cloud: the track aligner, the ADTS frame reader, the
 * mapping from HTTP status and error code to TipoError, the retry policy, reading the server's
 * progress state, and the copy-on-change of minutes actions. The retry tests build a ClienteApi on
 * Red, a fake HttpMessageHandler that answers a fixed list of statuses and records the calls and
 * the Authorization header. Retry waits are replaced by an immediate task, so retries cost no
 * time.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using JalsaTor.Nucleo;
using JalsaTor.Simulada;

namespace JalsaTor.Pruebas;

public sealed class NucleoPruebas
{
    [Fact]
    public void ElAlineadorRellenaLosHuecosYNoTiraLoAdelantado()
    {
        // Read from the asserts as 1000 samples per second with a 0.5 s tolerance. After starting
        // at 10, a 100-sample block at 10.1 is on time, and audio reaches 10.1.
        var a = new Alineador(1000, 0.5);
        a.Empezar(10);
        Assert.Equal(0, a.CerosAntes(10.1, 100));     // a su hora
        // At 12.2 the 100-sample block covers 12.1–12.2 while audio reached only 10.1, so 2.0 s
        // (2000 zeros) is filled in first and audio then reaches 12.2.
        Assert.Equal(2000, a.CerosAntes(12.2, 100));  // dos segundos sin llegar nada
        Assert.Equal(0, a.CerosAntes(12.0, 500));     // adelantado: nada se tira
        // The early 500-sample block is kept: 12.2 + 500/1000 = 12.7.
        Assert.Equal(12.7, a.Segundos, 3);
        // 13.1 − 12.7 = 0.4 s, within the 0.5 s tolerance, so no padding. At 14 the gap is 1.3 s,
        // which gives 1300 zeros.
        Assert.Equal(0, a.Relleno(13.1));             // dentro de la holgura
        Assert.Equal(1300, a.Relleno(14));
        Assert.Equal(14, a.Segundos, 3);
    }

    [Fact]
    public void AdtsCuentaLasTramasYParaEnLoQueNoEs()
    {
        var (tramas, frecuencia, canales) = Adts.Leer(Temporal.Tramas(47));
        Assert.Equal((47, 48000, 1), (tramas, frecuencia, canales));
        // An AAC frame holds 1024 samples: 47 × 1024 / 48000 ≈ 1.00267 s.
        Assert.Equal(1.00267, Adts.Segundos(tramas, frecuencia), 4);

        Assert.Equal(0, Adts.Leer(Encoding.ASCII.GetBytes("no es audio")).Tramas);
        // Una trama cortada al final no cuenta.
        Assert.Equal(2, Adts.Leer(Temporal.Tramas(3)[..^1]).Tramas);
    }

    [Theory]
    [InlineData(401, "token", TipoError.Token)]
    [InlineData(401, "", TipoError.Licencia)]
    [InlineData(401, "codigo_mal", TipoError.CodigoMal)]
    [InlineData(409, "faltan", TipoError.Rechazado)]
    [InlineData(409, "estado", TipoError.Estado)]
    [InlineData(404, "sin_transcripcion", TipoError.Caducada)]
    [InlineData(502, "no_enviado", TipoError.NoEnviado)]
    [InlineData(504, "", TipoError.SinRed)]
    [InlineData(500, "", TipoError.Servidor)]
    public void ElErrorDelServidorSeTraduce(int status, string codigo, TipoError tipo)
    {
        // With an empty code, Codigo falls back to http_ plus the status. A 401 with no code means
        // Licencia, while a 504 with no code means SinRed.
        var e = ClienteApi.Traducir(status, codigo, null);
        Assert.Equal(tipo, e.Tipo);
        Assert.Equal(codigo.Length == 0 ? $"http_{status}" : codigo, e.Codigo);
    }

    [Fact]
    public async Task ReintentaLoQueNoLlegaYNoElNoEnviado()
    {
        // Two 503s and then a 200 take three calls. The stored license is sent as a Bearer token.
        var (api, red, almacen) = Cliente(503, 503, 200);
        almacen.Guardar("lic-1");
        await api.LlamarEnBruto("yo", null);
        Assert.Equal((3, "Bearer lic-1"), (red.Llamadas, red.Autorizacion));

        (api, red, _) = Cliente(502, 200);
        // no_enviado on a 502 is final: one call, no retry.
        red.Cuerpo = """{"error":"no_enviado"}""";
        var e = await Assert.ThrowsAsync<ErrorNube>(() => api.LlamarEnBruto("acta_enviar", null));
        Assert.Equal((TipoError.NoEnviado, 1), (e.Tipo, red.Llamadas));

        (api, red, _) = Cliente(504, 504, 504, 504, 504);
        e = await Assert.ThrowsAsync<ErrorNube>(() => api.LlamarEnBruto("yo", null));
        Assert.Equal((TipoError.SinRed, 4), (e.Tipo, red.Llamadas));
    }

    [Fact]
    public void ElContextoLeeElEstadoDelServidor()
    {
        var estado = JsonSerializer.Deserialize("""
            {"estado":"procesando","hechos":["transcribir","atribuir","otro"],"enCurso":"acta",
             "fallo":{"motivo":"pista_muda","pista":"sistema"}}
            """, JsonApp.Default.RespuestaEstado)!;
        // The unknown step "otro" is dropped from Hechos. The failure names the muted track.
        var p = estado.Progreso();
        Assert.Equal([PasoProcesado.Transcribir, PasoProcesado.Atribuir], p.Hechos.Order());
        Assert.Equal(PasoProcesado.Acta, p.EnCurso);
        Assert.Equal(("pista_muda", Pista.Sistema), (p.Fallo, p.PistaMuda));
        Assert.Equal(0.4, p.Fraccion);
    }

    [Fact]
    public void ConAccionMarcaUnaCopiaYNoElOriginal()
    {
        var acta = new ActaLista { Id = "a", Titulo = "T", Acciones = [new() { Texto = "x" }, new() { Texto = "y" }] };
        // ConAccion must return a new minutes object with the action changed, and leave the
        // original's action unchanged.
        var copia = acta.ConAccion(1, true);
        Assert.True(copia.Acciones[1].Hecha);
        Assert.False(acta.Acciones[1].Hecha);
        Assert.Equal("y", copia.Acciones[1].Texto);
        // With two actions, index 2 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => acta.ConAccion(2, true));
    }

    /// <summary>
    /// Each status given is the reply to one call, in order. The last one repeats for any later
    /// call.
    /// </summary>
    private static (ClienteApi, Red, LicenciaEnMemoria) Cliente(params int[] respuestas)
    {
        var red = new Red(respuestas);
        var almacen = new LicenciaEnMemoria();
        var api = new ClienteApi(new Uri("https://nube.test/api/app"), new IdentidadApp("1.0.0", "1", "pc", "Linux", "web"),
            almacen, new HttpClient(red), new PoliticaReintentos { Dormir = (_, _) => Task.CompletedTask });
        return (api, red, almacen);
    }

    /// <summary>La red de la prueba: contesta los estados dados, uno por llamada.</summary>
    private sealed class Red(int[] respuestas) : HttpMessageHandler
    {
        public int Llamadas;
        public string Cuerpo = "{}";
        public string? Autorizacion;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage peticion, CancellationToken ct)
        {
            Autorizacion = peticion.Headers.Authorization?.ToString();
            // Llamadas++ gives the index before counting the call. Math.Min keeps answering with
            // the last status once the list runs out.
            var status = respuestas[Math.Min(Llamadas++, respuestas.Length - 1)];
            return Task.FromResult(new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(Cuerpo) });
        }
    }
}
