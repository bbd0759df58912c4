/*
 * These tests cover what the app keeps in the core: settings saved to a JSON file, sending the
 * minutes to the account when a meeting ends, and notification ids. Avisos ids stay within 1 to 64
 * characters, differ per kind, and are grouped per hour. The meeting id is read back from the
 * "reunion" key. A failing delivery callback is swallowed.
 */
using JalsaTor.Nucleo;

namespace JalsaTor.Pruebas;

/// <summary>Lo que la app deja en el núcleo: los ajustes, el envío al terminar y los avisos.</summary>
public sealed class AppNucleoPruebas : ConNube
{

    [Fact]
    public void LosAjustesSeGuardanDeUnaVezParaOtra()
    {
        var archivo = Path.Combine(Tmp.Ruta, "ajustes.json");
        var antes = new Ajustes(archivo);
        // A missing file gives a null language and sending turned off.
        Assert.Equal((null, false), (antes.Idioma, antes.EnviarActaAlTerminar));
        antes.Idioma = "en";
        antes.EnviarActaAlTerminar = true;

        // A new instance reads back what the previous one saved. Setting Idioma to null is saved
        // too.
        var despues = new Ajustes(archivo);
        Assert.Equal(("en", true), (despues.Idioma, despues.EnviarActaAlTerminar));
        despues.Idioma = null;
        Assert.Null(new Ajustes(archivo).Idioma);
    }

    [Fact]
    public async Task ElActaVaAlCorreoDeLaCuentaSoloSiSeQuiso()
    {
        var id = Guid.NewGuid();
        Carpeta.ApuntarCuenta(id, await DentroConHoras());
        await Seguimiento.SubirYa(Temporal.Trozo(Carpeta, id, Pista.Mic, 0, 5));
        await Seguimiento.Cerrar(id);
        var acta = await Seguimiento.EsperarActa(id);
        var ajustes = new Ajustes(Path.Combine(Tmp.Ruta, "ajustes.json"));
        var envio = new EnvioAutomatico(ajustes, Nube);
        var antes = Servidor.Buzon.Count;

        // With the setting off, Si returns null and nothing reaches the mailbox.
        Assert.Null(await envio.Si(id, Ana));
        Assert.Equal(antes, Servidor.Buzon.Count);

        ajustes.EnviarActaAlTerminar = true;
        // With the setting on, one email goes only to the account, with just the minutes as PDF.
        Assert.Equal(1, (await envio.Si(id, Ana))!.Enviados);
        Assert.Equal([Ana], Servidor.Buzon[^1].Para);
        Assert.Equal([$"{acta.Titulo}.pdf"], Servidor.Buzon[^1].Adjuntos);
    }

    [Fact]
    public void LosAvisosLlevanSuReunionYUnFalloAlDarlosNoRompe()
    {
        var id = Guid.NewGuid();
        var ahora = new DateTime(2026, 12, 14, 9, 30, 0, DateTimeKind.Utc);
        var ids = new[] { Avisos.IdReanudada(id, ahora), Avisos.IdSinDisco(id, ahora), Avisos.IdEnvio(id), Avisos.IdActa(id) };
        Assert.All(ids, i => Assert.InRange(i.Length, 1, 64));
        Assert.Equal(ids.Length, ids.Distinct().Count());
        Assert.Equal(Avisos.IdSinDisco(id, ahora), Avisos.IdSinDisco(id, ahora.AddMinutes(20)));   // uno por hora
        Assert.NotEqual(Avisos.IdActa(id), Avisos.IdActa(Guid.NewGuid()));

        // ReunionDe returns null when the "reunion" key is missing or is not a Guid.
        Assert.Equal(id, Avisos.ReunionDe(new Dictionary<string, string> { ["reunion"] = id.ToString() }));
        Assert.Null(Avisos.ReunionDe(new Dictionary<string, string>()));
        Assert.Null(Avisos.ReunionDe(new Dictionary<string, string> { ["reunion"] = "no" }));

        var dados = new List<Aviso>();
        new Avisos(dados.Add).Dar(new Aviso("a", "t", "x", reunion: id));
        Assert.Equal(id, dados.Single().Reunion);
        // The test passes only if Dar does not let the callback's exception through.
        new Avisos(_ => throw new InvalidOperationException("notificaciones sin iniciar")).Dar(new Aviso("b", "t", "x"));
    }
}
