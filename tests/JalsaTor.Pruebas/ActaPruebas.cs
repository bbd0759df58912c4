/*
 * These tests cover a meeting's minutes against the simulated cloud. Each test first records a
 * meeting with Reunion, which writes a tone per track to disk, uploads the chunks, closes the
 * meeting and waits for its minutes. The tests then save actions, answer questions, send email,
 * export, read the transcript, download audio, change the audio retention period, delete the
 * meeting and use the local history. Carpeta, Seguimiento, Nube, Servidor and Tmp come from
 * ConNube and are shared within a test. SinRed points at a port nobody listens on, so any error it
 * gives comes from checks made before a request.
 */
using JalsaTor.Nucleo;
using JalsaTor.Simulada;

namespace JalsaTor.Pruebas;

/// <summary>Lo que se hace con el acta de una reunión, como lo llaman VentanaActa, DialogoEnvio y HojaTranscripcion.</summary>
public sealed class ActaPruebas : ConNube
{

    /// <summary>Una reunión grabada como siempre: cada pista por PistaEnDisco, subida trozo a trozo, cerrada y con su acta.</summary>
    private async Task<(Guid, ActaLista)> Reunion(params (Pista Pista, double Segundos, double Hz)[] pistas)
    {
        var id = Guid.NewGuid();
        // The account is recorded for the meeting id before any chunk is written.
        Carpeta.ApuntarCuenta(id, await DentroConHoras());
        // Upload tasks are collected as TrozoListo fires, so uploads start as soon as each chunk
        // is ready and can all be awaited later.
        var subidas = new List<Task>();
        foreach (var (pista, segundos, hz) in pistas)
        {
            using var enDisco = new PistaEnDisco(id, pista, Carpeta, new CodificadorAac());
            enDisco.TrozoListo += t => subidas.Add(Seguimiento.SubirYa(t));
            // Builds segundos × 48,000 samples at amplitude 0.4. For example, 2 s at 440 Hz gives
            // 96,000 samples.
            var tono = Enumerable.Range(0, (int)(segundos * 48_000)).Select(i => (float)(0.4 * Math.Sin(2 * Math.PI * hz * i / 48_000))).ToArray();
            enDisco.Escribir(tono, segundos);
            // Awaiting Cerrar finishes this track, including its last chunk, before the next track
            // starts.
            await enDisco.Cerrar();
        }
        // Every upload must finish before Seguimiento.Cerrar closes the meeting.
        await Task.WhenAll(subidas);
        await Seguimiento.Cerrar(id);
        return (id, await Seguimiento.EsperarActa(id));
    }

    /// <summary>
    /// The default meeting has a 2 s microphone track and a 3 s system track. Later assertions
    /// depend on these lengths: the transcript text and the roughly 3 s mixed download.
    /// </summary>
    private Task<(Guid, ActaLista)> Reunion() => Reunion((Pista.Mic, 2, 440), (Pista.Sistema, 3, 220));

    /// <summary>Una nube que no responde: lo que se rechaza aquí no llega a pedirse.</summary>
    private Nube SinRed() => new(new ClienteApi(new Uri("https://127.0.0.1:1/api/app"), Cliente.Identidad, Almacen, Http), Carpeta);

    [Fact]
    public async Task UnaAccionMarcadaSeGuardaEnLaNube()
    {
        var (id, acta) = await Reunion();
        // ConAccion marks action 0 as done, and reading the minutes back from the cloud shows the
        // change was stored.
        await Nube.GuardarActa(acta.ConAccion(0, true));
        Assert.True((await Nube.Acta(id)).Acciones[0].Hecha);
    }

    [Fact]
    public async Task LasPreguntasSeRespondenYLaQueNoSeGuardaVuelve()
    {
        var (id, acta) = await Reunion();
        var preguntas = new PreguntasActa(acta.Preguntas);

        // The answer is trimmed and added to Decisiones after the text of question 0, and Actual
        // then moves on to 1.
        var nueva = await preguntas.Responder("  Se aprueba el plan ", (i, t) => Nube.Responder(id, i, t));
        Assert.Contains($"{acta.Preguntas[0]} Se aprueba el plan", nueva!.Decisiones);
        Assert.Equal(1, preguntas.Actual);

        // Once the meeting is deleted, Responder returns null, Actual stays where it was and the
        // rejected text is kept in NoGuardada.
        await Nube.Borrar(id);
        Assert.Null(await preguntas.Responder("Ana", (i, t) => Nube.Responder(id, i, t)));
        Assert.Equal((1, "Ana"), (preguntas.Actual, preguntas.NoGuardada));
        // Skipping the unsaved question leaves no more questions.
        preguntas.Saltar();
        Assert.True(preguntas.Terminadas);
    }

    [Fact]
    public async Task ElActaSeMandaPorCorreoConSusAdjuntos()
    {
        var (id, acta) = await Reunion();
        // Leer splits on ';', ',' and spaces, lowercases, strips angle brackets and drops
        // duplicates. "mal@" goes to Malas.
        var leidas = EnvioActa.Leer("Bea@Otra.es; <luis@otra.es>, luis@otra.es mal@");
        Assert.Equal(["mal@"], leidas.Malas);
        Assert.Equal(["bea@otra.es", "luis@otra.es"], leidas.Validas);
        var once = EnvioActa.Leer(string.Join(",", Enumerable.Range(0, 11).Select(i => $"p{i}@otra.es"))).Validas;
        // Eleven addresses are rejected with code "para" and status 400 by SinRed, so the limit is
        // checked locally.
        var muchos = await Assert.ThrowsAsync<ErrorNube>(() => SinRed().EnviarActa(id, true, once, null));
        Assert.Equal((TipoError.Rechazado, "para", 400), (muchos.Tipo, muchos.Codigo, muchos.Status));

        // Ana is passed as the account address. The attachments are the default export (the
        // minutes as PDF, per the names asserted below) and the transcript as DOCX.
        var enviado = await Nube.EnviarActa(id, true, leidas.Validas, EnvioActa.LimpiarNota("  Lo de ayer  "), Ana,
            adjuntos: [Exportacion.PorDefecto, new Adjunto(QueExportar.Transcripcion, FormatoExportar.Docx)]);

        // Three emails go out: the account plus the two valid addresses, with the account first.
        Assert.Equal(3, enviado.Enviados);
        var correo = Servidor.Buzon[^1];
        Assert.Equal([Ana, "bea@otra.es", "luis@otra.es"], correo.Para);
        // LimpiarNota trims the note, and the subject is the minutes' title.
        Assert.Equal(("Lo de ayer", acta.Titulo), (correo.Nota, correo.Asunto));
        Assert.Equal([$"{acta.Titulo}.pdf", $"Transcripción - {acta.Titulo}.docx"], correo.Adjuntos);

        // "Solo a mí", y la nube no sabe a dónde: va al correo de la cuenta.
        Servidor.OlvidarCorreo(Ana);
        // With an empty list and the server no longer knowing Ana's address, the padded upper-case
        // address passed in ends up as Ana.
        Assert.Equal(1, (await Nube.EnviarActa(id, true, [], null, " ANA@empresa.es")).Enviados);
        Assert.Equal([Ana], Servidor.Buzon[^1].Para);
    }

    [Fact]
    public async Task ElActaYLaTranscripcionSeDescargan()
    {
        var (id, acta) = await Reunion();

        var pdf = await Nube.Exportar(id, QueExportar.Acta, FormatoExportar.Pdf);
        // NombreSeguro turns each ':' in the title into a space.
        Assert.Equal(("application/pdf", $"{acta.Titulo.Replace(':', ' ')}.pdf"), (pdf.Tipo, Exportacion.NombreSeguro(pdf.Nombre, FormatoExportar.Pdf, "acta")));
        var docx = await Nube.Exportar(id, QueExportar.Transcripcion, FormatoExportar.Docx);
        Assert.EndsWith(".docx", Exportacion.NombreSeguro(docx.Nombre, FormatoExportar.Docx, "transcripcion"));

        var transcripcion = await Nube.Transcripcion(id);
        Assert.True(transcripcion!.Length > 40);    // más de una página: la nube simulada da 40 caracteres por página
        // The clean text is the title, the date, a blank line, then one line per track with its
        // length: 2.0 s for the microphone and 3.0 s for the system track, as in Reunion.
        var txt = TranscripcionLimpia.Texto(acta.Titulo, "2 jun", null, transcripcion);
        Assert.Equal($"{acta.Titulo}\n2 jun\n\nMicrófono: minuto 1, 2.0 s de audio.\n\nSistema: minuto 1, 3.0 s de audio.\n", txt);

        // Un par que no vale no llega a pedirse.
        var e = await Assert.ThrowsAsync<ErrorNube>(() => SinRed().Exportar(id, QueExportar.Acta, FormatoExportar.Txt));
        // Minutes as TXT is an invalid pair and is rejected locally with code "formato".
        Assert.Equal((TipoError.Rechazado, "formato"), (e.Tipo, e.Codigo));
    }

    [Fact]
    public async Task LaTranscripcionSeVePorLineasYLaCaducadaSeDice()
    {
        var (id, _) = await Reunion();
        // There are two lines, one per track of the default meeting.
        Assert.Equal(2, Transcripcion.Lineas(await Nube.Transcripcion(id))!.Count);

        Servidor.CaducarTranscripcion(id);
        // Once the server expires the transcript, reading it fails with Caducada.
        Assert.Equal(TipoError.Caducada, (await Assert.ThrowsAsync<ErrorNube>(() => Nube.Transcripcion(id))).Tipo);
    }

    [Fact]
    public async Task ElAudioDeLaReunionBajaMezcladoYElBorradoSeDice()
    {
        var (id, _) = await Reunion((Pista.Mic, 2, 440), (Pista.Sistema, 3, 220));
        var destino = Path.Combine(Tmp.Ruta, "reunion.m4a");
        var avance = new List<double>();

        // Progress callbacks can arrive on another thread, so the list is locked.
        await Nube.DescargarAudio(id, destino, new DecodificadorAac(), new CodificadorM4a(), new Progress<double>(f => { lock (avance) avance.Add(f); }));

        var mezcla = new DecodificadorAac().Decodificar(destino);
        // The mix lasts as long as the longest track, 3 s, within a small tolerance.
        Assert.InRange(mezcla.Length / 48_000d, 2.9, 3.2);
        double Rms(int desde, int hasta) => Math.Sqrt(mezcla[desde..hasta].Average(m => (double)m * m));
        // Samples 24,000 to 72,000 are 0.5–1.5 s, where both tracks sound. Samples 110,000 to
        // 140,000 are about 2.3–2.9 s, where only the 3 s system track is left.
        Assert.True(Rms(24_000, 72_000) > 1.2 * Rms(110_000, 140_000));   // las dos pistas suman donde suenan las dos
        // Progress is reported asynchronously, so the test polls until 1, the end, has arrived.
        Assert.True(await Esperar(() => { lock (avance) return avance.Contains(1); }));

        Servidor.BorrarAudio(id);
        var e = await Assert.ThrowsAsync<ErrorNube>(() => Nube.DescargarAudio(id, destino, new DecodificadorAac(), new CodificadorM4a()));
        // Downloading after the server drops the audio fails with Estado.
        Assert.Equal(TipoError.Estado, e.Tipo);
    }

    [Fact]
    public async Task ElPlazoDelAudioSeVeYSeCambia()
    {
        var (id, _) = await Reunion();
        // A new meeting starts with a one-day audio retention period.
        Assert.Equal(PlazoAudio.UnDia, (await Nube.EstadoAudio(id)).PlazoActual);

        foreach (var plazo in Enum.GetValues<PlazoAudio>())
        {
            var caduca = await Nube.ConservarAudio(id, plazo);
            var estado = await Nube.EstadoAudio(id);
            // The expiry that ConservarAudio returns matches estado.Fecha for the same period, and
            // the period becomes the current one.
            Assert.Equal(estado.Fecha(plazo), caduca);
            Assert.Equal(plazo, estado.PlazoActual);
        }
    }

    [Fact]
    public async Task LaReunionBorradaNoQuedaNiArribaNiAqui()
    {
        var (id, acta) = await Reunion();
        var historial = new Historial(Path.Combine(Tmp.Ruta, "historial.json"));
        historial.Apuntar(acta);
        // Puts a microphone chunk on disk so the local folder has content to delete.
        Temporal.Trozo(Carpeta, id, Pista.Mic, 5, 1);

        // The cloud, the chunk folder and the history are each cleared by their own call.
        await Nube.Borrar(id);
        Carpeta.Borrar(id);
        historial.Quitar(id);

        Assert.Equal(TipoError.NoExiste, (await Assert.ThrowsAsync<ErrorNube>(() => Nube.Acta(id))).Tipo);
        Assert.False(Directory.Exists(Carpeta.De(id)));
        Assert.Empty(historial.Todas());
    }

    [Fact]
    public async Task LasRecientesLaMasNuevaPrimeroYSeAbren()
    {
        var (id, acta) = await Reunion();
        var historial = new Historial(Path.Combine(Tmp.Ruta, "historial.json"));
        // Maximo older entries, each dated one more day back than the one before. Adding the
        // minutes twice then checks that the history holds no duplicates and drops the oldest
        // entry.
        var viejas = Enumerable.Range(0, Historial.Maximo).Select(i => new ActaLista
            { Id = Guid.NewGuid().ToString(), Titulo = $"R{i}", Fecha = acta.Fecha.AddDays(-1 - i) }).ToList();
        foreach (var vieja in viejas) historial.Apuntar(vieja);
        historial.Apuntar(acta);
        historial.Apuntar(acta);

        var todas = historial.Todas();
        Assert.Equal(Historial.Maximo, todas.Count);
        // The newest entry is listed first.
        Assert.Equal((id, acta.Titulo), (todas[0].Id, todas[0].Titulo));
        Assert.DoesNotContain(todas, r => r.Titulo == viejas[^1].Titulo);
        Assert.Equal(acta.Titulo, (await Nube.Acta(todas[0].Id)).Titulo);

        historial.Quitar(id);
        // After the newest entry is removed, R0, the most recent of the older entries, comes
        // first.
        Assert.Equal("R0", historial.Todas()[0].Titulo);
        historial.Olvidar();
        Assert.Empty(historial.Todas());
    }

    [Fact]
    public void UnHistorialQueNoSeLeeNoSeBorraAlApuntar()
    {
        var archivo = Path.Combine(Tmp.Ruta, "historial.json");
        var historial = new Historial(archivo);
        var vieja = new ActaLista { Id = Guid.NewGuid().ToString(), Titulo = "Vieja", Fecha = DateTimeOffset.Now.AddDays(-1) };
        historial.Apuntar(vieja);
        ActaLista Nueva() => new() { Id = Guid.NewGuid().ToString(), Titulo = "Nueva", Fecha = DateTimeOffset.Now };

        // While the file is held with FileShare.None, Apuntar does not throw and does not wipe the
        // file. That new entry is lost, as the last assertion shows.
        using (new FileStream(archivo, FileMode.Open, FileAccess.Read, FileShare.None))   // otro lo tiene cogido
            historial.Apuntar(Nueva());
        Assert.Contains(historial.Todas(), r => r.Titulo == "Vieja");

        // Una entrada con el id que no es texto se salta; las demás siguen.
        File.WriteAllText(archivo, File.ReadAllText(archivo).TrimEnd(']') + """,{"id":7,"titulo":"Rara","fecha":"2026-01-01T00:00:00+00:00"}]""");
        historial.Apuntar(Nueva());
        Assert.Equal(["Nueva", "Vieja"], historial.Todas().Select(r => r.Titulo));
    }
}
