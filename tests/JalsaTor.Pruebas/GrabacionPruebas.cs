/*
 * Drives the whole recording path with simulated audio and the simulated cloud: live recording,
 * recording on a full disk, resuming an interrupted meeting, importing files, and finishing
 * meetings left pending. Grabacion writes mic and system chunks into CarpetaTrozos. Each finished
 * chunk is handed to Seguimiento.SubirYa, and the upload task is kept in _subidas. Cerrar waits
 * for every stored upload, closes the meeting and waits for its minutes. Audio time runs Ritmo
 * times faster than the wall clock, so a minute of recording takes a second and a half of real
 * time.
 */
using System.Diagnostics;
using JalsaTor.Nucleo;
using JalsaTor.Simulada;

namespace JalsaTor.Pruebas;

/// <summary>Grabar, reanudar, importar y lo pendiente, con el audio simulado y la nube simulada.</summary>
public sealed class GrabacionPruebas : ConNube
{
    /// <summary>
    /// Both the simulated sources and the recording clock scale by this factor. Example: 1.5 real
    /// seconds equal 60 audio seconds, one whole chunk, and a 300 ms delay adds about 12 audio
    /// seconds.
    /// </summary>
    private const double Ritmo = 40;
    /// <summary>
    /// Written by TrozoListo handlers and read by the test, so every access takes the lock. Subidas
    /// hands out a copy so callers can await it outside the lock.
    /// </summary>
    private readonly List<Task> _subidas = [];

    /// <summary>Como Modelo: cada trozo que se cierra se sube ya.</summary>
    private Grabacion Grabacion(Guid id, Stopwatch reloj, double segundosMic = 600)
    {
        // The mic is a 48 kHz mono tone and the system track a 44.1 kHz stereo tone, so both
        // tracks go through format conversion. Only the mic length can be changed.
        var g = new Grabacion(id, Carpeta, new CodificadorAac(),
            FuenteSimulada.Tono(440, 0.3, segundosMic, 48_000, 1, Ritmo),
            FuenteSimulada.Tono(220, 0.3, 600, 44_100, 2, Ritmo),
            () => reloj.Elapsed.TotalSeconds * Ritmo);
        g.TrozoListo += t => { lock (_subidas) _subidas.Add(Seguimiento.SubirYa(t)); };
        return g;
    }

    private Task[] Subidas() { lock (_subidas) return [.. _subidas]; }

    private async Task<ActaLista> Cerrar(Guid id)
    {
        // Waits for every upload before closing, so the close runs after all chunks have gone up.
        await Task.WhenAll(Subidas());
        await Seguimiento.Cerrar(id);
        return await Seguimiento.EsperarActa(id);
    }

    [Fact]
    public async Task GrabaUnaReunionYLlegaSuActa()
    {
        var cuenta = await DentroConHoras();
        var id = Guid.NewGuid();
        Carpeta.ApuntarCuenta(id, cuenta);
        var reloj = new Stopwatch();
        using var g = Grabacion(id, reloj);
        var niveles = new List<double>();
        g.Nivel += (p, n) => { if (p == Pista.Mic) lock (niveles) niveles.Add(n); };

        g.Empezar();
        // The clock starts only after Empezar, so audio time counts from zero once the sources are
        // running.
        reloj.Start();
        // Two uploads means the first 60-second chunk of the mic and of the system track have both
        // closed.
        Assert.True(await Esperar(() => Subidas().Length >= 2));   // el primer minuto de cada pista, ya arriba
        await Task.WhenAll(Subidas());
        Assert.True(Carpeta.Trozos(id).Where(t => t.Indice == 0).All(Carpeta.EstaSubido));
        // About 12 more audio seconds, so Terminar has a partial second chunk to flush. That is
        // why the total must be above 61 seconds.
        await Task.Delay(300);
        await g.Terminar();

        Assert.False(Carpeta.Tiene(id, "grabando"));
        var trozos = Carpeta.Trozos(id);
        foreach (var pista in Enum.GetValues<Pista>())
            Assert.Equal(Enumerable.Range(0, Carpeta.SiguienteIndice(id, pista)), trozos.Where(t => t.Pista == pista).Select(t => t.Indice));
        Assert.Equal(60, trozos[0].Segundos, 1);           // las tramas de un AAC de verdad
        Assert.InRange(Carpeta.Segundos(id), 61, 3600);
        Assert.InRange(Carpeta.Segundos(id, Pista.Mic) - Carpeta.Segundos(id, Pista.Sistema), -3, 3);   // las dos pistas, a la par
        lock (niveles)
        {
            Assert.NotEmpty(niveles);
            // A steady tone on the mic must give levels between VigiaOtrosCallados.Umbral and 1,
            // so it never counts as silence.
            Assert.All(niveles, n => Assert.InRange(n, VigiaOtrosCallados.Umbral, 1));
        }

        var acta = await Cerrar(id);

        Assert.Equal(id, Guid.Parse(acta.Id));
        Assert.Contains($"{trozos.Count} trozos", acta.Resumen);
        Assert.NotEmpty(acta.Acciones);
        Assert.False(Directory.Exists(Carpeta.De(id)));   // lo subido se borra con el acta en la mano
    }

    [Fact]
    public async Task ConElDiscoLlenoAlTerminarSeCierraLaOtraPistaYSeDesmarca()
    {
        var id = Guid.NewGuid();
        var reloj = new Stopwatch();
        var sistema = FuenteSimulada.Tono(220, 0.3, 600, 44_100, 2, Ritmo);
        using var g = new Grabacion(id, Carpeta, new CodificadorAac(), FuenteSimulada.Tono(440, 0.3, 600, 48_000, 1, Ritmo),
            sistema, () => reloj.Elapsed.TotalSeconds * Ritmo) { SinTemporizador = true };
        g.Empezar();
        sistema.Parar();                                    // del sistema no llega nada: su pista se rellena al terminar
        // Su segundo trozo cae en un disco lleno: /dev/full no admite nada.
        File.CreateSymbolicLink(Path.ChangeExtension(Carpeta.Archivo(id, Pista.Sistema, 1), ".pcm"), "/dev/full");
        reloj.Start();
        Assert.True(await Esperar(() => Carpeta.SiguienteIndice(id, Pista.Mic) >= 1));
        // By now about 60 + 20 = 80 audio seconds have passed. Filling the silent system track at
        // Terminar puts 60 s in chunk 0 and the rest into the failing chunk 1.
        await Task.Delay(500);
        await g.Terminar();

        Assert.False(Carpeta.Tiene(id, "grabando"));
        Assert.Empty(Directory.EnumerateFiles(Carpeta.De(id), "mic-*.pcm"));   // el último trozo del micro, codificado
        // Only chunk 0 of the system track closed. The failed chunk 1 must not raise the index,
        // and Terminar must still clear "grabando" and encode the mic's last chunk.
        Assert.Equal(1, Carpeta.SiguienteIndice(id, Pista.Sistema));           // y del sistema, lo que cupo
    }

    [Fact]
    public async Task SigueLaReunionQueSeCortoDondeSeQuedo()
    {
        var cuenta = await DentroConHoras();
        var id = Guid.NewGuid();
        Carpeta.ApuntarCuenta(id, cuenta);
        // Sets up a meeting interrupted mid-recording: marked "grabando", one encoded 60 s mic
        // chunk, and an unencoded raw file for chunk 1.
        Carpeta.Marcar(id, "grabando");
        Temporal.Trozo(Carpeta, id, Pista.Mic, 0, 60);
        // 3 s × 48,000 samples × 2 bytes, three seconds of 16-bit mono at the mic's rate. The
        // fixed seed makes the contents repeatable.
        var pcm = new byte[3 * 48_000 * 2];
        new Random(1).NextBytes(pcm);
        File.WriteAllBytes(Path.ChangeExtension(Carpeta.Archivo(id, Pista.Mic, 1), ".pcm"), pcm);

        // This meeting must be the one offered for resuming, for this account at the current time.
        Assert.Equal(id, Carpeta.ParaReanudar(DateTime.UtcNow, cuenta));
        var reloj = new Stopwatch();
        using var g = Grabacion(id, reloj);
        g.Empezar();
        // Before any new audio, the recording already counts the 60 s chunk plus the 3 s in the
        // raw file.
        Assert.Equal(63, g.Segundos, 1);                    // lo de antes: 60 s y los 3 s que quedaron en el .pcm
        reloj.Start();
        await Task.Delay(500);
        await g.Terminar();

        var mic = Carpeta.Trozos(id).Where(t => t.Pista == Pista.Mic).ToList();
        // The raw file becomes chunk 1 (3 s), and the new audio goes on from chunk 2.
        Assert.Equal([0, 1, 2], mic.Select(t => t.Indice));
        Assert.Equal(3, mic[1].Segundos, 0);
        Assert.Empty(Directory.EnumerateFiles(Carpeta.De(id), "*.pcm"));
        // La otra pista empieza donde la reunión, no en cero.
        Assert.InRange(Carpeta.Segundos(id, Pista.Sistema), 63, 90);
    }

    [Fact]
    public async Task ImportaUnArchivoYDistingueElIlegibleDelQueNoTraeAudio()
    {
        var cuenta = await DentroConHoras();
        var id = Guid.NewGuid();
        Carpeta.ApuntarCuenta(id, cuenta);
        var avance = new List<double>();

        // A 75-second file must give system-track chunks 0 and 1, which is 60 s plus 15 s. Each
        // chunk is uploaded as it finishes, as during recording.
        var segundos = await Importacion.Escribir(id, Tmp.Audio("reunion.mp3", 75), Carpeta, new CodificadorAac(), new LectorArchivo(),
            t => { lock (_subidas) _subidas.Add(Seguimiento.SubirYa(t)); }, new Progress<double>(avance.Add));

        Assert.Equal(75, segundos, 0);
        Assert.Equal([0, 1], Carpeta.Trozos(id).Where(t => t.Pista == Pista.Sistema).Select(t => t.Indice));
        var acta = await Cerrar(id);
        Assert.Contains("0 del micrófono y 2 del sistema", acta.Resumen);

        var ilegible = Path.Combine(Tmp.Ruta, "roto.mp3");
        File.WriteAllText(ilegible, "esto no es audio");
        // A file that cannot be decoded must throw.
        await Assert.ThrowsAnyAsync<Exception>(() => Importacion.Escribir(Guid.NewGuid(), ilegible, Carpeta, new CodificadorAac(), new LectorArchivo(), _ => { }));
        // A readable file with too little audio (0.4 s) must not throw. It returns its length, and
        // that length is below Importacion.MinimoSegundos.
        var corto = await Importacion.Escribir(Guid.NewGuid(), Tmp.Audio("corto.wav", 0.4), Carpeta, new CodificadorAac(), new LectorArchivo(), _ => { });
        Assert.InRange(corto, 0, Importacion.MinimoSegundos - 0.01);
    }

    [Fact]
    public async Task TerminaLoQueQuedoPendiente()
    {
        var cuenta = await DentroConHoras();
        // Four meetings on disk: one never uploaded, one closed in the cloud without collecting
        // its minutes, one whose minutes arrived before cleanup, and one from another account.
        Guid sinSubir = Guid.NewGuid(), sinActa = Guid.NewGuid(), conActa = Guid.NewGuid(), deOtro = Guid.NewGuid();
        foreach (var id in new[] { sinSubir, sinActa, conActa })
        {
            Carpeta.ApuntarCuenta(id, cuenta);
            Temporal.Trozo(Carpeta, id, Pista.Mic, 0, 30);
        }
        Carpeta.ApuntarCuenta(deOtro, "otra-cuenta");
        Temporal.Trozo(Carpeta, deOtro, Pista.Mic, 0, 30);
        await Seguimiento.Cerrar(sinActa);                  // cerrada arriba, sin esperar el acta
        // Its only chunk is marked uploaded and the meeting is marked "lista", as if the minutes
        // had arrived before the local files were removed.
        Carpeta.MarcarSubido(Carpeta.Trozos(conActa)[0]);   // el acta llegó y se cortó antes de limpiar
        Carpeta.Marcar(conActa, "lista");

        // Only the meeting with minutes and everything uploaded is removed.
        Seguimiento.LimpiarConActa();
        Assert.False(Directory.Exists(Carpeta.De(conActa)));

        var pendientes = Seguimiento.Pendientes(cuenta).ToList();
        // Pendientes lists only this account's unfinished meetings. Order does not matter, so both
        // sides are sorted.
        Assert.Equal(new[] { sinSubir, sinActa }.Order(), pendientes.Order());
        foreach (var id in pendientes)
        {
            await Seguimiento.Cerrar(id);
            Assert.Equal(id, Guid.Parse((await Seguimiento.EsperarActa(id)).Id));
        }
        Assert.Empty(Seguimiento.Pendientes(cuenta));
        // Another account's meeting is neither listed nor removed.
        Assert.True(Directory.Exists(Carpeta.De(deOtro)));
    }
}
