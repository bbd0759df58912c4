/*
 * Runs account flows against the simulated cloud through the shared ConNube fixture: sign-in by
 * emailed code and by Google with PKCE, the local redirect listener, losing the stored license, AI
 * connections and cloud links, and signing out or deleting the account. xUnit builds a new
 * instance per test, so each test gets its own server, license store and mailbox. Email sign-ins
 * read the six-digit code from Servidor.Buzon through CodigoDe. Failures are checked through the
 * TipoError that ErrorNube carries, not through message text.
 */
using JalsaTor.Nucleo;

namespace JalsaTor.Pruebas;

public sealed class CuentaPruebas : ConNube
{

    [Fact]
    public async Task EntraConElCodigoDelCorreo()
    {
        // The address is padded and mixed-case, but CodigoDe(Ana) searches the mailbox by the
        // lowercase address. The test passes only if the cloud trims and lowercases the address
        // before mailing the code.
        await Cuenta.PedirCodigo(" Ana@Empresa.es ");
        // Picks a code that cannot match the one mailed: if the real code is 000000 it uses
        // 111111, otherwise 000000.
        var otro = CodigoDe(Ana) == "000000" ? "111111" : "000000";
        var mal = await Assert.ThrowsAsync<ErrorNube>(() => Cuenta.Entrar(Ana, otro));
        Assert.Equal(TipoError.CodigoMal, mal.Tipo);

        await Cuenta.Entrar(Ana, CodigoDe(Ana));

        Assert.True(Cuenta.Dentro);
        Assert.NotNull(Almacen.Leer());
        Assert.Equal(Ana, Cuenta.Usuario!.Correo);
        // A new account starts on the "gratis" plan with 0 seconds left and no trial, which is why
        // creating a meeting below fails with SinPlan.
        Assert.Equal(("gratis", 0, null), (Cuenta.Derecho!.Plan, Cuenta.Derecho.SegundosQuedan, Cuenta.Derecho.Prueba));
        // Sin pagar no hay horas, y sin horas no hay reunión.
        Assert.Equal(TipoError.SinPlan, (await Assert.ThrowsAsync<ErrorNube>(() => Nube.CrearReunion(Guid.NewGuid(), DateTimeOffset.UtcNow))).Tipo);

        // La misma cuenta, el mismo id.
        var id = Cuenta.Usuario.Id;
        // Signing in again with the same address, without signing out, must resolve to the same
        // user rather than create a second one.
        await Entrar(Ana);
        Assert.Equal(id, Cuenta.Usuario!.Id);
    }

    [Fact]
    public async Task EntraConGoogle()
    {
        var peticion = Google.Empezar();
        // The authorization URL must carry a PKCE challenge using the S256 method.
        Assert.Contains("code_challenge_method=S256", peticion.Url.Query);

        // The simulated server stands in for the consent page and returns the redirect URL with
        // code and state.
        var vuelta = Servidor.Autorizar(peticion.Url, Ana);
        Assert.True(Google.EsVuelta(vuelta));
        // Prefixing the returned state with "x" makes it differ from the state in the request, and
        // the exchange must refuse it with TipoError.Token.
        var otra = await Assert.ThrowsAsync<ErrorNube>(() =>
            Pkce.IdToken(Servidor.Token.ToString(), Google.ClienteId, "google", peticion, vuelta.Replace("state=", "state=x"), Http));
        Assert.Equal(TipoError.Token, otra.Tipo);

        var idToken = await Pkce.IdToken(Servidor.Token.ToString(), Google.ClienteId, "google", peticion, vuelta, Http);
        await Cuenta.EntrarConGoogle(idToken);

        Assert.Equal(Ana, Cuenta.Usuario!.Correo);
        Assert.True(Cuenta.Dentro);
    }

    [Fact]
    public async Task LaEsperaLocalDevuelveSoloLaVueltaConCodigo()
    {
        // Pkce.Espera listens on a local port; Vuelta returns a task that completes with the
        // redirect request and answers the browser with the given HTML.
        using var espera = new Pkce.Espera();
        var vuelta = espera.Vuelta("<p>Ya puedes volver a JalsaTor</p>", CancellationToken.None);
        using var local = new HttpClient();

        // A browser also asks for favicon.ico. That request gets 404, and the awaited result below
        // still holds code=abc, so it was not taken as the redirect.
        var icono = await local.GetAsync($"http://localhost:{espera.Puerto}/favicon.ico");
        Assert.Equal(System.Net.HttpStatusCode.NotFound, icono.StatusCode);
        var pagina = await local.GetStringAsync($"http://localhost:{espera.Puerto}/?code=abc&state=xyz");

        Assert.Contains("volver", pagina);
        Assert.Contains("code=abc", await vuelta);
    }

    [Fact]
    public async Task UnaLicenciaQueLaNubeNoConoceSeOlvidaYSeAvisa()
    {
        await DentroConHoras();
        Assert.Equal(3600, Cuenta.Derecho!.SegundosQuedan);

        var perdida = false;
        Cliente.LicenciaPerdida += () => perdida = true;
        // Replaces the license with one the cloud never issued. Refrescar must fail with Licencia,
        // raise LicenciaPerdida and leave the account signed out.
        Almacen.Guardar("lic_de_otro_sitio");
        var e = await Assert.ThrowsAsync<ErrorNube>(() => Cuenta.Refrescar());

        Assert.Equal(TipoError.Licencia, e.Tipo);
        Assert.True(perdida);
        Assert.False(Cuenta.Dentro);
    }

    [Fact]
    public async Task LasConexionesConIasYLosEnlaces()
    {
        await Entrar(Ana);
        Servidor.Conectar(Ana, "claude");
        Servidor.Conectar(Ana, "cursor");

        var conexiones = await Cuenta.Conexiones();
        Assert.Equal(EstadoIa.ConectadaSinUso, Cuenta.Estado(conexiones, "claude"));
        Assert.Equal(EstadoIa.SinConectar, Cuenta.Estado(conexiones, "chatgpt"));
        // Both AIs are connected but none has been used yet, so CuantasVen counts 0.
        Assert.Equal(0, Cuenta.CuantasVen(conexiones));

        await Cuenta.QuitarConexion("claude");
        Assert.Equal(EstadoIa.SinConectar, Cuenta.Estado(await Cuenta.Conexiones(), "claude"));

        Assert.Equal("jalsator.com", (await Cuenta.EnlaceConectar("chatgpt")).Host);
        // The account id in the query comes from the cloud's link, not from a link built on the
        // client.
        Assert.Contains("cuenta=" + Cuenta.Usuario!.Id, (await Cuenta.EnlaceConectar("chatgpt")).Query);   // lo da la nube
        Assert.Equal("jalsator.com", (await Cuenta.EnlacePago("pro-mes")).Host);
        Assert.Equal("jalsator.com", (await Cuenta.EnlacePortal()).Host);
        // La nube no da enlace para lo que no conoce: el de siempre.
        Assert.Equal("https://jalsator.com/conectar/abrir?ia=otra", (await Cuenta.EnlaceConectar("otra")).ToString());
        // "gratis" has no payment link, so asking for one must throw.
        await Assert.ThrowsAsync<ErrorNube>(() => Cuenta.EnlacePago("gratis"));
    }

    [Fact]
    public async Task SalirRevocaLaLicenciaYBorrarLaCuentaLaQuita()
    {
        await Entrar(Ana);
        var licencia = Almacen.Leer()!;
        await Cuenta.Salir();
        Assert.False(Cuenta.Dentro);
        Assert.Null(Cuenta.Usuario);

        // La revocada ya no vale, y salir otra vez con ella no falla.
        Almacen.Guardar(licencia);
        Assert.Equal(TipoError.Token, (await Assert.ThrowsAsync<ErrorNube>(() => Cuenta.Refrescar())).Tipo);
        Almacen.Guardar(licencia);
        // Signing out while holding an already revoked license must still complete and leave the
        // account signed out.
        await Cuenta.Salir();
        Assert.False(Cuenta.Dentro);

        await Entrar(Ana);
        var id = Cuenta.Usuario!.Id;
        await Cuenta.BorrarCuenta();
        Assert.False(Cuenta.Dentro);
        await Entrar(Ana);
        // After BorrarCuenta the same address signs up afresh, so it gets a new user id.
        Assert.NotEqual(id, Cuenta.Usuario!.Id);
    }
}
