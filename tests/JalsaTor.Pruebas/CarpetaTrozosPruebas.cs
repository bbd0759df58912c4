/*
 * These tests cover CarpetaTrozos, the per-meeting folders on disk: chunk indices, lengths,
 * counts, state markers, ownership, resuming and cleanup. Each test gets a fresh temporary folder,
 * removed in Dispose, and one shared meeting id in _id.
 */
using JalsaTor.Nucleo;

namespace JalsaTor.Pruebas;

public sealed class CarpetaTrozosPruebas : IDisposable
{
    private readonly Temporal _tmp = new();
    private readonly CarpetaTrozos _carpeta;
    private readonly Guid _id = Guid.NewGuid();

    public CarpetaTrozosPruebas() => _carpeta = new CarpetaTrozos(_tmp.Ruta);

    public void Dispose() => _tmp.Dispose();

    [Fact]
    public void ElSiguienteIndicePasaHuecosYPcmSueltos()
    {
        Temporal.Trozo(_carpeta, _id, Pista.Mic, 0, 1);
        Temporal.Trozo(_carpeta, _id, Pista.Mic, 2, 1);
        // The next index follows the highest one (2 gives 3) and does not fill the gap at 1. A
        // track with no chunks starts at 0.
        Assert.Equal(3, _carpeta.SiguienteIndice(_id, Pista.Mic));
        Assert.Equal(0, _carpeta.SiguienteIndice(_id, Pista.Sistema));

        // Un .pcm que quedó sin codificar en el 5: la pista nueva escribe en el 6.
        File.WriteAllBytes(Path.ChangeExtension(_carpeta.Archivo(_id, Pista.Mic, 5), ".pcm"), new byte[100]);
        using var pista = new PistaEnDisco(_id, Pista.Mic, _carpeta, new SinCodificar());
        pista.Escribir(new float[480], 0.01);
        pista.Dispose();
        Assert.True(File.Exists(Path.ChangeExtension(_carpeta.Archivo(_id, Pista.Mic, 6), ".pcm")));
    }

    [Fact]
    public void LosSegundosSonLosDeLaPistaMasLargaYLasCuentasDejanFueraElTope()
    {
        Temporal.Trozo(_carpeta, _id, Pista.Mic, 0, 60);
        Temporal.Trozo(_carpeta, _id, Pista.Mic, 1, 30);
        var fuera = Temporal.Trozo(_carpeta, _id, Pista.Sistema, 0, 60);

        // Each 60 s chunk is 2,812 whole frames, just under 60 s, so the tolerance is 0 decimals.
        // The total is the longest track (Mic: 60 + 30 = 90), not the sum of 150.
        Assert.Equal(90, _carpeta.Segundos(_id), 0);
        Assert.Equal(60, _carpeta.Segundos(_id, Pista.Sistema), 0);
        // A chunk marked as outside the limit no longer counts.
        _carpeta.MarcarFueraDelTope(fuera, true);
        Assert.Equal(2, _carpeta.Cuentas(_id)[Pista.Mic]);
        Assert.Equal(0, _carpeta.Cuentas(_id)[Pista.Sistema]);
    }

    [Fact]
    public void RescatablesYPorSeguirNoSeSolapan()
    {
        Guid sinCerrar = Guid.NewGuid(), cerrada = Guid.NewGuid(), lista = Guid.NewGuid(), grabando = Guid.NewGuid();
        foreach (var id in new[] { sinCerrar, cerrada, lista, grabando }) Temporal.Trozo(_carpeta, id, Pista.Mic, 0, 1);
        _carpeta.Marcar(cerrada, "cerrada");
        _carpeta.Marcar(lista, "cerrada");
        _carpeta.Marcar(lista, "lista");
        _carpeta.Marcar(grabando, "grabando");

        // A folder with no marker can be rescued. "cerrada" alone is waiting for follow-up,
        // "lista" has minutes even though it is also "cerrada", and "grabando" is in none of the
        // three lists.
        Assert.Equal([sinCerrar], _carpeta.Rescatables());
        Assert.Equal([cerrada], _carpeta.PorSeguir());
        Assert.Equal([lista], _carpeta.ConActa());
    }

    [Fact]
    public void LaCuentaSeGuardaAunqueLuegoLlegueSinCuenta()
    {
        _carpeta.ApuntarCuenta(_id, "ana");
        // A null account does not overwrite the one already recorded.
        _carpeta.ApuntarCuenta(_id, null);
        Assert.True(_carpeta.EsDe(_id, "ana"));
        Assert.False(_carpeta.EsDe(_id, "luis"));
        Assert.False(_carpeta.EsDe(_id, null));

        var sinDueno = Guid.NewGuid();
        _carpeta.ApuntarCuenta(sinDueno, null);
        // A folder recorded without an account belongs to any account.
        Assert.True(_carpeta.EsDe(sinDueno, "ana"));
    }

    [Fact]
    public void SeReanudaLaCortadaRecienteYLaViejaQuedaParaLlevar()
    {
        var vieja = Guid.NewGuid();
        foreach (var id in new[] { _id, vieja })
        {
            _carpeta.ApuntarCuenta(id, "ana");
            _carpeta.Marcar(id, "grabando");
            Temporal.Trozo(_carpeta, id, Pista.Mic, 0, 1);
        }
        // Files and folder of vieja are dated two hours back.
        foreach (var f in Directory.EnumerateFiles(_carpeta.De(vieja)))
            File.SetLastWriteTimeUtc(f, DateTime.UtcNow.AddHours(-2));
        Directory.SetCreationTimeUtc(_carpeta.De(vieja), DateTime.UtcNow.AddHours(-2));

        // Only the owner gets a recent folder to resume. The old folder loses "grabando" and
        // becomes rescuable.
        Assert.Null(_carpeta.ParaReanudar(DateTime.UtcNow, "luis"));
        Assert.Equal(_id, _carpeta.ParaReanudar(DateTime.UtcNow, "ana"));
        Assert.False(_carpeta.Tiene(vieja, "grabando"));
        Assert.Equal([vieja], _carpeta.Rescatables());
    }

    [Fact]
    public void ElBarridoRespetaLaQueSeGrabaYLaQueTieneAudio()
    {
        Guid vacia = Guid.NewGuid(), conAudio = Guid.NewGuid(), conActa = Guid.NewGuid();
        foreach (var id in new[] { _id, vacia, conAudio, conActa }) _carpeta.Marcar(id, "creada");
        Temporal.Trozo(_carpeta, conAudio, Pista.Mic, 0, 1);
        Temporal.Trozo(_carpeta, conActa, Pista.Mic, 0, 1);
        _carpeta.Marcar(conActa, "lista");

        // A cutoff a day ahead makes every folder old. _id is kept because it is recording and
        // conAudio because it has audio, while the empty folder and the one that already has
        // minutes are deleted.
        _carpeta.BorrarHuerfanas(DateTime.UtcNow.AddDays(1), grabando: _id);

        Assert.True(Directory.Exists(_carpeta.De(_id)));
        Assert.True(Directory.Exists(_carpeta.De(conAudio)));
        Assert.False(Directory.Exists(_carpeta.De(vacia)));
        Assert.False(Directory.Exists(_carpeta.De(conActa)));
    }

    private sealed class SinCodificar : ICodificador
    {
        public void Codificar(string pcm, string aac, int frecuencia) => throw new IOException();
    }
}
