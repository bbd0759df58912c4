/*
 * Tests the rules recording relies on. Against the simulated cloud, they cover resending chunks on
 * close, the per-meeting time cap, spending paid hours, retrying a failed analysis, and a meeting
 * date that does not depend on the culture's calendar. They also test the pure helpers: detecting
 * that the other participants have gone quiet, deciding when to rebuild a track, timing
 * write-failure alerts, mixing outputs, choosing outputs and converting formats. ReunionConTrozos
 * signs Ana in with paid hours, ties a new meeting to her account and uploads one mic chunk per
 * duration given, one after another.
 */
using JalsaTor.Nucleo;

namespace JalsaTor.Pruebas;

/// <summary>Las reglas en las que se apoya la grabación.</summary>
public sealed class ReglasPruebas : ConNube
{

    /// <summary>
    /// Example: (60, 30) gives mic chunks 0 and 1 of 60 s and 30 s, each uploaded before the next
    /// is written.
    /// </summary>
    private async Task<Guid> ReunionConTrozos(params double[] segundosMic)
    {
        var id = Guid.NewGuid();
        Carpeta.ApuntarCuenta(id, await DentroConHoras());
        for (var i = 0; i < segundosMic.Length; i++)
            await Seguimiento.SubirYa(Temporal.Trozo(Carpeta, id, Pista.Mic, i, segundosMic[i]));
        return id;
    }

    [Fact]
    public async Task ElCierreMandaOtraVezLoQueLaNubeDiceQueFalta()
    {
        var id = await ReunionConTrozos(60, 30);
        // The cloud forgets chunk 0. Closing must send it again, so the minutes still count both
        // chunks.
        Servidor.PerderTrozo(id, Pista.Mic, 0);

        await Seguimiento.Cerrar(id);

        Assert.True(Carpeta.Tiene(id, "cerrada"));
        Assert.Contains("2 trozos", (await Seguimiento.EsperarActa(id)).Resumen);
    }

    [Fact]
    public async Task LoQuePasaDelMaximoDeLaReunionSeQuedaFueraYElCierreSigue()
    {
        // Caps each meeting at 90 s. The chunk that would bring it to 120 s must not be uploaded.
        Servidor.SegundosReunion = 90;
        var id = await ReunionConTrozos(60, 60);
        Assert.False(Carpeta.EstaSubido(Carpeta.Trozos(id)[1]));
        // Only the first mic chunk is counted as sent.
        Assert.Equal(1, Carpeta.Cuentas(id)[Pista.Mic]);

        await Seguimiento.Cerrar(id);

        Assert.True(Seguimiento.TopeAlcanzado);
        Assert.Contains("1 trozos", (await Seguimiento.EsperarActa(id)).Resumen);
        Assert.True(Directory.Exists(Carpeta.De(id)));    // lo que no entró no se subió: se queda
        // Closing again still reports the cap and does not fail.
        await Seguimiento.Cerrar(id);
        Assert.True(Seguimiento.TopeAlcanzado);
    }

    [Fact]
    public async Task LasHorasSeGastanYSinEllasNoHayReunion()
    {
        var id = Guid.NewGuid();
        // Only 30 s paid, but the meeting has a 60 s chunk. After the minutes, no time is left and
        // no trial is given, so a new meeting is refused with SinPlan.
        Carpeta.ApuntarCuenta(id, await DentroConHoras(30));
        Temporal.Trozo(Carpeta, id, Pista.Mic, 0, 60);
        await Seguimiento.Cerrar(id);
        await Seguimiento.EsperarActa(id);

        await Cuenta.Refrescar();
        Assert.Equal((0, null), (Cuenta.Derecho!.SegundosQuedan, Cuenta.Derecho.Prueba));   // SinHoras, como lo lee Modelo
        Assert.Equal(TipoError.SinPlan, (await Assert.ThrowsAsync<ErrorNube>(() => Nube.CrearReunion(Guid.NewGuid(), DateTimeOffset.UtcNow))).Tipo);
    }

    [Fact]
    public async Task UnAnalisisFallidoSeReintentaAlCerrarOtraVez()
    {
        var id = await ReunionConTrozos(10);
        Servidor.FallarAnalisis(id);
        await Seguimiento.Cerrar(id);
        // While the analysis fails, waiting for the minutes fails with Rechazado.
        Assert.Equal(TipoError.Rechazado, (await Assert.ThrowsAsync<ErrorNube>(() => Seguimiento.EsperarActa(id))).Tipo);

        await Seguimiento.Cerrar(id);                       // lo que hace Modelo.Reintentar
        Assert.Equal(id, Guid.Parse((await Seguimiento.EsperarActa(id)).Id));
    }

    [Fact]
    public async Task LaHoraDeLaReunionNoDependeDelIdiomaDeWindows()
    {
        var antes = System.Globalization.CultureInfo.CurrentCulture;
        // The Thai culture uses the Buddhist calendar, whose year differs from the Gregorian one.
        // The meeting date must still fall in the last five minutes.
        System.Globalization.CultureInfo.CurrentCulture = new("th-TH");   // otro calendario, otro año
        try
        {
            var id = await ReunionConTrozos(10);
            await Seguimiento.Cerrar(id);
            Assert.InRange((await Seguimiento.EsperarActa(id)).Fecha, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow);
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = antes; }
    }

    [Fact]
    public void SiLosDemasSeCallanSeAvisaYSeVuelveAMontarSuPista()
    {
        var vigia = new VigiaOtrosCallados();
        var avisos = new List<double>();
        // Runs in half-second steps. The others talk until 5 s, go quiet until 170 s, then talk
        // again, while the mic alternates 3 s of talk and 3 s of pause.
        for (var hora = 0.0; hora < 200; hora += 0.5)
        {
            var otros = hora < 5 || hora >= 170 ? 0.6 : 0.05;   // los demás hablan, se callan y vuelven
            var mic = hora % 6 < 3 ? 0.6 : 0.05;                  // turnos en el micro, con su pausa
            if (vigia.Revisar(mic, otros, hora)) avisos.Add(hora);
            if (hora == 100) Assert.True(vigia.Callados);
        }
        Assert.Equal(2, avisos.Count);                           // a los 25 s, y otra vez a los dos minutos
        // The first alert must come between 30 and 40 s. The second must come exactly Repetir
        // later, and none after the others return.
        Assert.InRange(avisos[0], 30, 40);
        Assert.Equal(VigiaOtrosCallados.Repetir.TotalSeconds, avisos[1] - avisos[0]);
        Assert.False(vigia.Callados);

        var mismo = new FormatoAudio(48_000, 2);
        // Rebuilding is needed when the device or the format changes. An unchanged device and
        // format, or a new format with rate and channels at 0, does not need it.
        Assert.False(Remonte.Debe(true, "a", "a", mismo, mismo));
        Assert.True(Remonte.Debe(true, "a", "b", mismo, mismo));
        Assert.True(Remonte.Debe(true, "a", "a", mismo, new FormatoAudio(44_100, 2)));
        Assert.False(Remonte.Debe(true, "a", "a", mismo, new FormatoAudio(0, 0)));
        Assert.Equal("aparato invalidado", Remonte.Motivo(Remonte.DispositivoInvalidado));
    }

    [Fact]
    public void LaEscrituraQueFallaSeAvisaPasadoElPlazoYSeQuitaConAudioDeVerdad()
    {
        // Deadline 5 s. A track's failure is alerted only once 5 s have passed since that track's
        // first failure: 10 → 15 for the mic.
        var vigia = new VigiaEscritura(5);
        Assert.False(vigia.Fallo(Pista.Mic, 10));
        Assert.False(vigia.Fallo(Pista.Mic, 14));
        Assert.True(vigia.Fallo(Pista.Mic, 15));
        Assert.True(vigia.Fallando);
        Assert.False(vigia.Fallo(Pista.Sistema, 16));
        // Bien returns true here because the alert was on. The system track has failed since 16
        // but has not reached its deadline, so the alert clears.
        Assert.True(vigia.Bien(Pista.Mic, 17));                  // la otra pista falla, pero aún no el plazo
        Assert.False(vigia.Fallando);
        Assert.True(vigia.Fallo(Pista.Sistema, 21));             // el plazo cuenta desde su primer fallo
        Assert.True(vigia.Bien(Pista.Sistema, 22));
        Assert.False(vigia.Fallando);
    }

    [Fact]
    public void ElMezcladorEsperaSuColchonYSumaSinPasarseYLaEleccionDeSalidas()
    {
        // The asserts show a buffer of 100 samples: with only 50 queued, Sacar gives silence.
        var mezclador = new Mezclador(1000);
        mezclador.Poner("altavoz", Enumerable.Repeat(0.8f, 50).ToArray());
        Assert.All(mezclador.Sacar(10), m => Assert.Equal(0, m));   // por debajo del colchón (100) no suena
        mezclador.Poner("altavoz", Enumerable.Repeat(0.8f, 100).ToArray());
        mezclador.Poner("cascos", Enumerable.Repeat(0.8f, 200).ToArray());
        // Altavoz now has 150 samples and cascos 200. Both play, and 0.8 + 0.8 = 1.6 is clipped to
        // 1.
        Assert.All(mezclador.Sacar(100), m => Assert.Equal(1, m));  // 0.8 + 0.8, recortado
        mezclador.Quitar("altavoz");
        Assert.Equal(1, mezclador.Salidas);

        var eleccion = new EleccionSalidas();
        // The last argument is a time. With nothing picked only the default plays, and a picked
        // output joins it.
        Assert.Equal(["altavoz"], eleccion.Elegir("altavoz", [], ["altavoz", "cascos"], 0));
        Assert.Equal(["altavoz", "cascos"], eleccion.Elegir("altavoz", ["cascos"], ["altavoz", "cascos"], 1).Order());
        Assert.Equal(["altavoz"], eleccion.Elegir("altavoz", [], ["altavoz", "cascos"], 40));
        // After GrabarTodas at 50, all three outputs are chosen at 60 even with no default, and
        // none at 200, so it lasts only a limited time.
        eleccion.GrabarTodas(50);
        Assert.Equal(3, eleccion.Elegir(null, [], ["a", "b", "c"], 60).Count);
        Assert.Empty(eleccion.Elegir(null, [], ["a", "b", "c"], 200));
    }

    [Fact]
    public void ElConversorPasaAMonoYRemuestreaYAvisaDelCambioDeFormato()
    {
        var conversor = new ConversorPista(48_000);
        // 4410 stereo frames at 44.1 kHz are 0.1 s. Left is 0.5 and right −0.5, so the mono mix
        // must stay near 0. At 48 kHz that is about 4800 samples.
        var estereo = Enumerable.Range(0, 4410 * 2).Select(i => i % 2 == 0 ? 0.5f : -0.5f).ToArray();
        var mono = conversor.Procesar(estereo, new FormatoAudio(44_100, 2), out var antes);
        Assert.Null(antes);
        Assert.InRange(mono.Length, 4790, 4810);                  // 0,1 s a 48 kHz
        Assert.All(mono, m => Assert.InRange(m, -0.01f, 0.01f));

        // A format change returns the previous format in antes. On the first call there was none,
        // so antes was null.
        conversor.Procesar(new float[480], new FormatoAudio(48_000, 1), out antes);
        Assert.Equal(new FormatoAudio(44_100, 2), antes);
        // A sample rate of 0 gives no output.
        Assert.Empty(conversor.Procesar(new float[10], new FormatoAudio(0, 1), out _));

        var remuestreador = new Remuestreador(16_000, 48_000);
        // 1600 samples at 16 kHz are 0.1 s of a 100 Hz sine, about 4800 samples at 48 kHz. The
        // peak must stay near 1.
        var tono = Enumerable.Range(0, 1600).Select(i => (float)Math.Sin(2 * Math.PI * 100 * i / 16_000)).ToArray();
        var salida = remuestreador.Procesar(tono);
        Assert.InRange(salida.Length, 4790, 4810);
        Assert.InRange(salida.Max(), 0.95f, 1.05f);
    }
}
