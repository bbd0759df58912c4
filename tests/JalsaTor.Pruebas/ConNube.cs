using System.Text.RegularExpressions;
using JalsaTor.Nucleo;
using JalsaTor.Simulada;

namespace JalsaTor.Pruebas;

/// <summary>
/// La nube simulada y el núcleo unidos como los une Modelo: ClienteApi, Cuenta, Nube y Seguimiento
/// sobre una CarpetaTrozos. El HttpClient solo se fía del certificado de esa nube.
/// </summary>
public abstract class ConNube : IAsyncLifetime
{
    protected const string Ana = "ana@empresa.es";
    protected readonly Temporal Tmp = new();
    protected NubeSimulada Servidor = null!;
    protected HttpClient Http = null!;
    protected readonly LicenciaEnMemoria Almacen = new();
    protected ClienteApi Cliente = null!;
    protected Cuenta Cuenta = null!;
    protected CarpetaTrozos Carpeta = null!;
    protected Nube Nube = null!;
    protected Seguimiento Seguimiento = null!;

    public async Task InitializeAsync()
    {
        Servidor = await NubeSimulada.Arrancar();
        var huella = Servidor.Certificado.GetCertHashString();
        Http = new HttpClient(new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = (_, c, _, _) => c?.GetCertHashString() == huella },
        }) { Timeout = TimeSpan.FromSeconds(60) };
        Cliente = new ClienteApi(Servidor.Api, new IdentidadApp("1.0.0", "1.0.0", "PRUEBA", "Linux", "web"), Almacen, Http,
            new PoliticaReintentos { Dormir = (_, _) => Task.CompletedTask });
        Cuenta = new Cuenta(Cliente);
        Carpeta = new CarpetaTrozos(Path.Combine(Tmp.Ruta, "Trozos"));
        Nube = new Nube(Cliente, Carpeta);
        Seguimiento = new Seguimiento(Nube, (_, _) => Task.CompletedTask);
    }

    public async Task DisposeAsync()
    {
        Http.Dispose();
        await Servidor.DisposeAsync();
        Tmp.Dispose();
    }

    /// <summary>Entra con el código que llega al buzón.</summary>
    protected async Task Entrar(string correo)
    {
        await Cuenta.PedirCodigo(correo);
        await Cuenta.Entrar(correo, CodigoDe(correo));
    }

    /// <summary>Ana dentro, con las horas (una, si no) pagadas por la prueba; da el id de su cuenta.</summary>
    protected async Task<string> DentroConHoras(int segundos = 3600)
    {
        await Entrar(Ana);
        Servidor.DarHoras(Ana, segundos);
        await Cuenta.Refrescar();
        return Cuenta.Usuario!.Id;
    }

    /// <summary>Espera a que se cumpla, como mucho <paramref name="segundos"/>; da si se cumplió.</summary>
    protected static async Task<bool> Esperar(Func<bool> condicion, double segundos = 30)
    {
        var limite = DateTime.UtcNow.AddSeconds(segundos);
        while (!condicion() && DateTime.UtcNow < limite) await Task.Delay(20);
        return condicion();
    }

    protected string CodigoDe(string correo)
        => Regex.Match(Servidor.Buzon.Last(c => c.Para.Contains(correo)).Texto, @"\d{6}").Value;
}
