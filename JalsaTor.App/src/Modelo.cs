using System.Diagnostics;
using Microsoft.UI.Dispatching;
using JalsaTor.Captura;
using JalsaTor.Nucleo;

namespace JalsaTor.App;

/// <summary>
/// Todo lo que sabe la ventana: la cuenta, la grabación en curso, la importación de archivos
/// y el cierre de las reuniones con la nube.
///
/// Los cambios salen envueltos para la interfaz: el núcleo manda desde sus propios hilos,
/// así que cada cambio se pasa al hilo de la ventana y luego se avisa con <see cref="Cambio"/>.
/// </summary>
internal sealed class Modelo
{
    private readonly DispatcherQueue _ui;
    private readonly ClienteApi _cliente;
    private readonly Cuenta _cuenta;
    private readonly Nube _nube;
    private readonly Seguimiento _seguimiento;
    private readonly EnvioAutomatico _envioAutomatico;
    private readonly CarpetaTrozos _carpeta = new(null);
    private Grabacion? _grabacion;
    private Task? _parando; // el apagado que sigue en marcha, si lo hay
    private readonly Avisos _avisos;
    private int _trabajos; // lo que está en marcha, para pedir tiempo antes de cerrar
    private readonly SemaphoreSlim _enFondo = new(1, 1); // solo una pasada de pendientes a la vez
    /// <summary>
    /// This client is only for the sign-in token exchange, with a shorter timeout than the 60 s API
    /// client.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private Pkce.Peticion? _google; // el lance de Google que está en el navegador
    private TaskCompletionSource<string>? _vueltaGoogle; // la dirección por la que volvió

    public Modelo(DispatcherQueue ui, Action<Aviso> notificar)
    {
        _ui = ui;
        _avisos = new Avisos(notificar); // por aquí salen las notificaciones
        _cliente = new ClienteApi(ClienteApi.Produccion, Identidad.Actual, new LicenciaDpapi(), new HttpClient { Timeout = TimeSpan.FromSeconds(60) });
        // The event can fire from a network thread, so the check runs through Poner. A recording
        // or shutdown in progress keeps the state and is not interrupted.
        _cliente.LicenciaPerdida += () => Poner(() =>
        {
            // El equipo ha perdido la licencia: si no se está grabando, se vuelve a «entrar».
            if (_grabacion == null && _parando == null) Estado = Estado.Fuera;
        });
        _cuenta = new Cuenta(_cliente);
        _nube = new Nube(_cliente, _carpeta);
        _seguimiento = new Seguimiento(_nube);
        _envioAutomatico = new EnvioAutomatico(Ajustes, _nube);
    }

    public event Action? Cambio;
    public Nube Nube => _nube;
    public Ajustes Ajustes { get; } = new();
    public Historial Historial { get; } = new();
    public string Correo { get; private set; } = ""; // entre pedir el código y meterlo
    public string? CorreoCuenta => _cuenta.Usuario?.Correo;

    /// <summary>
    /// El aviso sobre el envío del acta por correo (o sobre un archivo importado que no se
    /// pudo usar), para que la pantalla lo enseñe.
    /// </summary>
    public string? AvisoCorreo { get; private set; }
    public bool AvisoCorreoEsError { get; private set; }

    public Estado Estado { get; private set; }
    public string? Mensaje { get; private set; }
    public bool Ocupado { get; private set; }
    public ProgresoProcesado? Progreso { get; private set; }
    public ActaLista? Acta { get; private set; }
    public Guid? Reunion { get; private set; }
    public double NivelMic { get; private set; }
    public double NivelSistema { get; private set; }
    public bool OtrosCallados { get; private set; }
    public bool EscrituraFallando { get; private set; }
    public bool Reanudada { get; private set; }
    /// <summary>
    /// A recording counts as in progress until its shutdown finishes, not only while audio is
    /// captured.
    /// </summary>
    public bool EstaGrabando => _grabacion != null || _parando != null; // mientras el apagado en curso no se puede grabar encima
    public double Segundos => _grabacion?.Segundos ?? 0;

    /// <summary>
    /// Si hay algún trabajo del modelo en marcha. Las pantallas lo miran antes de cerrar.
    /// </summary>
    public bool TrabajandoEnFondo => _trabajos > 0;

    public Derecho? Derecho => _cuenta.Derecho;

    /// <summary>
    /// Si no quedan horas: ni del plan ni de la prueba.
    /// </summary>
    public bool SinHoras {
        // Without an entitlement this is false. With no trial, remaining trial time counts as 0.
        // So SegundosQuedan 0 and a null Prueba gives true, while SegundosQuedan 0 with
        // Prueba.Quedan 300 gives false.
        get { var d = Derecho; return d is { SegundosQuedan: <= 0 } && (d.Prueba?.Quedan ?? 0) <= 0; }
    }

    // --- Cuenta: entrar, conectar IAs, planes ----------------------------

    /// <summary>Abre en el navegador la página con la que se conecta una IA.</summary>
    public async Task Conectar(string ia) => AbrirUrl(await _cuenta.EnlaceConectar(ia));

    /// <summary>Abre en el navegador la página de pago del plan, o la del portal si no hay plan.</summary>
    public async Task AbrirPago(string? producto)
    {
        var url = producto is null
            ? await _cuenta.EnlacePortal()
            : await _cuenta.EnlacePago(producto);
        AbrirUrl(url);
    }

    /// <summary>Las IAs que esta cuenta tiene conectadas, para desconectarlas una a una.</summary>
    public Task<List<ConexionIa>> Conexiones() => _cuenta.Conexiones();

    public Task QuitarConexion(string ia) => _cuenta.QuitarConexion(ia);

    /// <summary>
    /// El estado de la cuenta otra vez, por ejemplo después de pagar.
    /// </summary>
    public async Task RefrescarDerecho()
    {
        try
        {
            await _cuenta.Refrescar();
            Poner(() => { });
        }
        catch (ErrorNube e) { Registro.Escribir($"yo: {e.Tipo} {e.Codigo}"); }
    }

    /// <summary>
    /// Borra la cuenta en el servidor y luego olvida lo local, como al cerrar sesión. No se
    /// hace si hay una grabación en marcha.
    /// </summary>
    public async Task BorrarCuenta()
    {
        // An account is never deleted while recording or stopping.
        if (EstaGrabando) return;
        await _cuenta.BorrarCuenta();
        Olvidar();
    }

    private static void AbrirUrl(Uri url)
    {
        try { Process.Start(new ProcessStartInfo(url.ToString()) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception e) { Registro.Escribir("no se pudo abrir el navegador: " + e.Message); }
    }

    public async Task Arrancar()
    {
        // Without the AAC encoder nothing can be recorded, so the app stops here before checking
        // the account.
        if (!CodificadorAac.Disponible())
        {
            Fallo(T.SinAac);
            return;
        }

        if (!_cuenta.Dentro)
        {
            Poner(() => Estado = Estado.Fuera);
            return;
        }

        await Refrescar(); // refresca las horas y comprueba que el equipo sigue en el plan
        if (!_cuenta.Dentro) return; // la licencia se quitó mientras estaba cerrado: se queda en entrar
        // La reunión que dejó el equipo cortado, si la hay: se sigue grabando.
        var cortada = _carpeta.ParaReanudar(DateTime.UtcNow, _cuenta.Usuario?.Id);
        if (cortada is { } id)
        {
            Registro.Escribir($"se sigue la reunión cortada {id}");
            Grabar(id, reanudada: true);
            // Solo se avisa si de verdad se volvió a grabar.
            if (_grabacion?.Id == id)
                _avisos.Dar(new Aviso(Avisos.IdReanudada(id, DateTime.UtcNow), T.SigoGrabando, T.SigoGrabandoTexto));
        }
        else
            Poner(() => Estado = Estado.Lista);

        _ = TerminarPendientes();
    }

    // --- Cuenta ----------------------------------------------------------

    public async Task PedirCodigo(string correo)
    {
        // Input without '@' is ignored with no message. The stored email is trimmed only after the
        // server accepts it.
        if (!correo.Contains('@')) return;
        Interlocked.Exchange(ref _vueltaGoogle, null)?.TrySetCanceled(); // Google, si estaba fuera, se rinde sin decir nada
        await Hacer(async () =>
        {
            await _cuenta.PedirCodigo(correo);
            Correo = correo.Trim();
            Estado = Estado.Codigo;
        });
    }

    public async Task Entrar(string codigo)
        => await Hacer(async () =>
        {
            await _cuenta.Entrar(Correo, codigo);
            Estado = Estado.Lista;
            _ = TerminarPendientes();
        });

    /// <summary>
    /// Si se ofrece entrar con Google.
    /// </summary>
    public bool ConGoogle => true;

    /// <summary>
    /// El de Google: se abre el navegador, se espera a que vuelva con la respuesta y se cambia
    /// por la sesión. Si no vuelve en diez minutos se deja.
    /// </summary>
    public async Task EntrarConGoogle()
    {
        await Hacer(async () =>
        {
            // A second attempt cancels the first. Its waiter then throws Cancelado rather than
            // hanging until the ten minute limit.
            _vueltaGoogle?.TrySetCanceled(); // si se le da otra vez, la anterior se rinde
            var p = _google = Google.Empezar();
            // The continuation runs asynchronously, so TrySetResult in VueltaDeGoogle returns at
            // once instead of running the token exchange inline on the caller's thread.
            var vuelta = _vueltaGoogle = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            Sistema.ApuntarEsquema(Google.Esquema);
            AbrirUrl(p.Url);
            string direccion;
            // WaitAsync throws TimeoutException after ten minutes. A cancelled source throws
            // TaskCanceledException. Both become Cancelado, unless a newer attempt or the e-mail sign-in
            // cancelled this one: then it ends quietly and leaves the newer one's lance in place.
            try { direccion = await vuelta.Task.WaitAsync(TimeSpan.FromMinutes(10)); }
            catch (Exception e) when (e is TimeoutException or TaskCanceledException)
            {
                if (_vueltaGoogle != vuelta) return;
                throw new ErrorNube(TipoError.Cancelado);
            }
            finally { if (_google == p) _google = null; }

            var token = await Google.IdToken(p, direccion, _http);
            await _cuenta.EntrarConGoogle(token);
            Correo = _cuenta.Usuario?.Correo ?? "";
            Estado = Estado.Lista;
            _ = TerminarPendientes();
        });
    }

    /// <summary>
    /// Si hay con qué construir el lance de Microsoft: sin su configuración no sale.
    /// </summary>
    public bool ConMicrosoft => Entra.Disponible;

    public async Task EntrarConMicrosoft() =>
        await EntrarPorPuerto(
            puerto => Entra.Empezar(puerto),
            (p, direccion) => Entra.IdToken(p, direccion, _http),
            token => _cuenta.EntrarConMicrosoft(token));

    /// <summary>
    /// El lance por puerto: se abre el navegador, se espera a que vuelva al puerto local, y se
    /// cambia la respuesta por la sesión de la cuenta.
    /// </summary>
    private async Task EntrarPorPuerto(
        Func<int, Pkce.Peticion> empezar, Func<Pkce.Peticion, string, Task<string>> idToken, Func<string, Task> entrar)
    {
        await Hacer(async () =>
        {
            using var espera = new Pkce.Espera();
            var p = empezar(espera.Puerto);
            AbrirUrl(p.Url);
            string vuelta;
            try
            {
                using var plazo = new CancellationTokenSource(TimeSpan.FromMinutes(10));
                // The local listener is disposed by the using when this block exits, whether it
                // succeeds or times out.
                vuelta = await espera.Vuelta(PaginaVuelta(), plazo.Token);
            }
            // Pasado el plazo cuenta como cancelado.
            catch (OperationCanceledException) { throw new ErrorNube(TipoError.Cancelado); }

            var token = await idToken(p, vuelta);
            await entrar(token);
            Correo = _cuenta.Usuario?.Correo ?? "";
            Estado = Estado.Lista;
            _ = TerminarPendientes();
        });
    }

    /// <summary>
    /// La página que enseña el navegador al volver.
    /// </summary>
    private static string PaginaVuelta() =>
        "<!doctype html><meta charset=utf-8><title>JalsaTor</title><body style=\"font:16px 'Segoe UI Variable',sans-serif;margin:48px\">"
        + System.Net.WebUtility.HtmlEncode(T.VueltaNavegador);

    /// <summary>
    /// Contesta el lance de Google si la dirección que abrió es la suya.
    /// </summary>
    public bool VueltaDeGoogle(string direccion)
        => Google.EsVuelta(direccion) && _google is not null
        && (_vueltaGoogle?.TrySetResult(direccion) ?? false);

    public void OtroCorreo()
        => Poner(() => { Estado = Estado.Fuera; Mensaje = null; });

    public async Task CerrarSesion()
    {
        // Any recording is stopped and sent for closing before signing out, so its audio is not
        // left behind.
        if (EstaGrabando) await Terminar();
        await _cuenta.Salir();
        Olvidar();
    }

    /// <summary>
    /// Cerrar la sesión es también olvidar el historial local y la reunión que se estaba viendo.
    /// </summary>
    private void Olvidar()
    {
        Historial.Olvidar();
        Poner(() => { Estado = Estado.Fuera; Acta = null; Reunion = null; AvisoCorreo = null; });
    }

    // --- Grabar ----------------------------------------------------------

    /// <summary>
    /// <paramref name="seguir"/> el id de la reunión cuando la grabación sigue una que se
    /// cortó: misma reunión, audio nuevo.
    /// </summary>
    public void Grabar(Guid? seguir = null, bool reanudada = false)
    {
        // Only one recording at a time. A second call, including a resume from Arrancar, is
        // ignored.
        if (_grabacion != null) return;

        var id = seguir ?? Guid.NewGuid();
        var g = new Grabacion(
            id,
            _carpeta,
            new CodificadorAac(),
            new FuenteWasapi(bucle: false), // sin micrófono se graba igual
            new FuenteSalidas());

        // Cada trozo que sale se sube sin esperar a terminar.
        g.TrozoListo += t => _seguimiento.SubirYa(t);
        g.Nivel += (p, x) => { if (p == Pista.Mic) NivelMic = x; else NivelSistema = x; };
        g.OtrosCallados += callados => Poner(() => OtrosCallados = callados);
        g.EscrituraFallando += fallando =>
        {
            Poner(() => EscrituraFallando = fallando);
            if (fallando)
                _avisos.Dar(new Aviso(Avisos.IdSinDisco(id, DateTime.UtcNow), T.SinDiscoTitulo, T.SinDisco));
        };

        // Se apunta la cuenta y se empieza; si no empieza (disco lleno, permisos), no queda
        // nada a medias.
        try
        {
            // The folder is tied to the account before audio starts, so pending and resume lookups
            // filtered by user can find it.
            _carpeta.ApuntarCuenta(id, _cuenta.Usuario?.Id);
            g.Empezar();
        }
        catch (Exception ex)
        {
            Registro.Escribir($"grabación {id} no empieza: {ex}");
            g.Dispose();
            // On a failed start the "grabando" mark is removed, so the half-made folder is handled
            // like any stopped one, and TerminarPendientes runs.
            _carpeta.Desmarcar(id, "grabando");
            Fallo(T.NoEmpieza);
            _ = TerminarPendientes();
            return;
        }

        // Set only after Empezar succeeds. Arrancar relies on this to tell whether the resume
        // really started.
        _grabacion = g;
        Sistema.VolverSiMuere(true);
        Sistema.NoDormir(true); // la reunión en marcha no deja dormir al equipo
        // The meeting is created on the server in the background. A failure is only logged,
        // because chunks still upload and closing retries later.
        _ = CrearEnFondo(id);
        Poner(() =>
        {
            Reunion = id;
            Acta = null;
            AvisoCorreo = null; // una reunión nueva no arrastra el aviso de la anterior
            Mensaje = null;
            OtrosCallados = false;
            EscrituraFallando = false;
            Reanudada = reanudada;
            Estado = Estado.Grabando;
        });
    }

    // --- Importar ---------------------------------------------------------

    /// <summary>
    /// Cuánto del archivo de <see cref="Importar"/> ya se ha leído, o <c>null</c> si no se
    /// está importando nada — es lo que la ventana mira para pintar el avance.
    /// </summary>
    public double? Importando { get; private set; }

    /// <summary>
    /// De una grabación que no se hizo aquí: se lee el archivo entero y queda como una reunión
    /// más. Lo que se escribe se sube trozo a trozo, así que al terminar solo falta el cierre.
    ///
    /// Si ya hay una grabación o una importación en marcha, no hace nada.
    /// </summary>
    public async Task Importar(string ruta)
    {
        // Recording, stopping and importing exclude each other. Any one in progress makes the
        // import a no-op.
        if (_grabacion != null || _parando != null || Importando != null) return;

        var id = Guid.NewGuid();
        Poner(() =>
        {
            Reunion = id;
            Acta = null;
            AvisoCorreo = null;
            Mensaje = null;
            Progreso = null;
            Importando = 0;
            Estado = Estado.Subiendo;
        });
        Sistema.NoDormir(true); // un archivo de horas tarda en leerse
        double segundos;
        try
        {
            _carpeta.ApuntarCuenta(id, _cuenta.Usuario?.Id);
            // Progress reports can arrive after Importando has been set back to null. This check
            // keeps a late report from bringing back the progress bar.
            var avance = new Progress<double>(f => Poner(() => { if (Importando != null) Importando = f; }));
            segundos = await Task.Run(() => Importacion.Escribir(
                id, ruta, _carpeta, new CodificadorAac(), new LectorArchivo(), trozo => _seguimiento.SubirYa(trozo), avance));
        }
        catch (Exception e)
        {
            Registro.Escribir($"importar {Path.GetExtension(ruta)}: {e.GetType().Name} {e.HResult:X8} {e.Message}");
            // -1 marks a read failure. It is kept apart from a short file so the notice can tell
            // the two cases apart.
            segundos = -1; // no se pudo leer
        }
        finally { Sistema.NoDormir(false); }

        // Less than one second counts as unusable. For example, -1 shows ImportarNoSeLee and 0.4
        // shows ImportarSinAudio. In both cases the partial folder is deleted.
        if (segundos < 1)
        {
            // El archivo no sirve: se borra lo empezado y se avisa.
            BorrarImportacion(id);
            Poner(() =>
            {
                Importando = null;
                Reunion = null;
                AvisoCorreo = segundos < 0 ? T.ImportarNoSeLee : T.ImportarSinAudio;
                AvisoCorreoEsError = true;
                Estado = Estado.Lista;
            });
            return;
        }

        Registro.Escribir($"importar: {segundos:F1} s en la reunión {id}");
        Poner(() => Importando = null);

        // Queda como una grabación parada: el cierre de siempre.
        await Seguir(id);
    }

    /// <summary>
    /// Borra la carpeta de una importación que no se pudo usar.
    /// </summary>
    private void BorrarImportacion(Guid id)
    {
        try { _carpeta.Borrar(id); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { Registro.Escribir($"importar: no se borra {id}: {e.GetType().Name}"); }
    }

    // --- Terminar --------------------------------------------------------

    public async Task Terminar()
    {
        if (_grabacion is not { } g) return;
        // Cleared before any await, so a second Terminar or Salir arriving meanwhile finds nothing
        // and returns.
        _grabacion = null; // desde aquí no se va a grabar más
        Poner(() => Estado = Estado.Subiendo);
        await Parar(g);
        Sistema.NoDormir(false); // ya no hay reunión en marcha
        await Seguir(g.Id);
    }

    // --- Reintentar el cierre ---------------------------------------------

    /// <summary>
    /// Vuelve a empujar el cierre de la reunión que se está viendo.
    /// </summary>
    public Task Reintentar()
        => Reunion is { } id ? Seguir(id) : Task.CompletedTask;

    /// <summary>Salir de la pantalla de la reunión terminada y empezar una nueva.</summary>
    public void Nueva()
        => Poner(() => { Acta = null; AvisoCorreo = null; Mensaje = null; Estado = Estado.Lista; });

    /// <summary>
    /// Para cuando se cierra la ventana: se para la grabación y se espera a que el apagado
    /// quede hecho, o se espera al apagado que ya estaba en marcha.
    /// </summary>
    public async Task Salir()
    {
        if (_grabacion is { } g)
        {
            // Same handoff as in Terminar: the field is emptied first so nothing else stops this
            // recording again.
            _grabacion = null;
            await Parar(g);
        }
        else if (_parando is { } parando)
            await parando; // la grabación ya se había soltado: esperar al apagado basta
    }

    /// <summary>
    /// El apagado entero. Guarda el apagado que queda en marcha para que
    /// <see cref="Salir"/> lo pueda esperar.
    /// </summary>
    private async Task Parar(Grabacion g)
    {
        // _parando is set before awaiting. During the shutdown, EstaGrabando stays true and Salir
        // can await this same task instead of stopping twice.
        var t = _parando = TerminarYSoltar(g);
        try { await t; }
        finally { _parando = null; }
    }

    /// <summary>
    /// Termina la grabación y libera sus fuentes pase lo que pase.
    /// </summary>
    private async Task TerminarYSoltar(Grabacion g)
    {
        try
        {
            await g.Terminar();
        }
        catch (Exception e)
        {
            Registro.Escribir($"grabación {g.Id}: al terminar {e}");
            // If Terminar threw, the "grabando" mark is removed so the folder counts as finished.
            // Later passes then encode and close it instead of skipping it as live.
            try { _carpeta.Desmarcar(g.Id, "grabando"); }
            catch (Exception f) when (f is IOException or UnauthorizedAccessException) { }
        }
        finally
        {
            // Dispose and VolverSiMuere(false) run whether or not Terminar succeeded.
            g.Dispose();
            Sistema.VolverSiMuere(false);
        }
    }

    /// <summary>
    /// El cierre de una reunión, contado entre los trabajos en marcha.
    /// </summary>
    private Task Seguir(Guid id) => EnFondo(() => SeguirDentro(id));

    /// <summary>
    /// Se cierra la reunión, se espera el acta enseñando el progreso y, al llegar, se enseña
    /// y se manda por correo si así se quiso.
    /// </summary>
    private async Task SeguirDentro(Guid id)
    {
        Poner(() => { Reunion = id; Mensaje = null; Estado = Estado.Subiendo; });
        ActaLista acta;
        bool tope;
        try
        {
            await _seguimiento.Cerrar(id);
            Poner(() => Estado = Estado.Procesando);
            acta = await _seguimiento.EsperarActa(id, new Progress<ProgresoProcesado>(p =>
                Poner(() => Progreso = p)));
            tope = _seguimiento.TopeAlcanzado;
        }
        catch (ErrorNube e)
        {
            // A cloud error while closing keeps the meeting, so Reintentar can close it again, and
            // shows the error with the message. A lost licence stays on the sign-in screen and lets
            // the meeting go, so the pass after signing in closes it.
            Poner(() => { Mensaje = T.Error(e); if (e.Tipo == TipoError.Licencia) Reunion = null; else Estado = Estado.Error; });
            return;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // El audio de este PC no se pudo leer: sigue ahí para Reintentar.
            Registro.Escribir($"cerrar {id}: {e.GetType().Name}");
            Poner(() => { Mensaje = T.FalloLocal; Estado = Estado.Error; });
            return;
        }
        Historial.Apuntar(acta);
        // Sending by mail is started and not awaited. EnFondo still counts it in
        // TrabajandoEnFondo, so closing the window can wait for it.
        _ = EnviarAutomatico(id, avisar: true);
        Poner(() =>
        {
            Acta = acta;
            AvisoCorreo = tope ? T.PasoDelTope : null;
            AvisoCorreoEsError = false;
            Estado = Estado.Acta;
        });
        await RefrescarDerecho(); // lo que queda después de esta reunión, para la pantalla y SinHoras
    }

    /// <summary>
    /// Manda el acta por correo si así se quiso. <paramref name="avisar"/>: si el resultado se
    /// enseña en la ventana.
    /// </summary>
    private Task EnviarAutomatico(Guid id, bool avisar) => EnFondo(() => EnviarAutomaticoDentro(id, avisar));

    /// <summary>
    /// El de <see cref="EnviarAutomatico"/>: si falla, además de avisar en la ventana, sale
    /// una notificación que lleva a la reunión.
    /// </summary>
    private async Task EnviarAutomaticoDentro(Guid id, bool avisar)
    {
        try
        {
            var r = await _envioAutomatico.Si(id, CorreoCuenta);
            if (r is not null)
            {
                Registro.Escribir($"acta {id} enviada por correo a {r.Enviados}");
                if (avisar) Poner(() => { AvisoCorreo = T.EnviadaA(r.Enviados); AvisoCorreoEsError = false; });
            }
        }
        catch (ErrorNube e)
        {
            Registro.Escribir($"acta {id} por correo: {e.Tipo} {e.Codigo}");
            if (avisar) Poner(() => { AvisoCorreo = T.ErrorEnvio(e); AvisoCorreoEsError = true; });

            _avisos.Dar(new Aviso(
                Avisos.IdEnvio(id),
                T.EnvioFallido(T.Titulo(Historial.Todas().FirstOrDefault(r => r.Id == id)?.Titulo)),
                T.ErrorEnvio(e),
                reunion: id));
        }
    }

    /// <summary>
    /// El aviso de que ya se puede abrir el acta de una reunión, que al pulsarlo lleva a ella.
    /// </summary>
    private void AvisarActa(Guid id, ActaLista acta) =>
        _avisos.Dar(new Aviso(Avisos.IdActa(id), T.ActaListaAviso(T.Titulo(acta.Titulo)), T.PulsaParaAbrir, reunion: id));

    /// <summary>
    /// Enseña un aviso en el mismo sitio que los del envío por correo.
    /// </summary>
    public void Avisar(string texto, bool esError)
        => Poner(() => { AvisoCorreo = texto; AvisoCorreoEsError = esError; });

    public async Task BorrarReunion(Guid id)
    {
        // Primero el servidor: si dice que no, la reunión sigue aquí y se puede reintentar.
        await _nube.Borrar(id);

        try { _carpeta.Borrar(id); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Registro.Escribir($"borrar reunión {id}: audio local sin borrar ({e.GetType().Name})");
        }
        Historial.Quitar(id);
        // The screen leaves the meeting only when its minutes are on show. Other states of the
        // same meeting are left alone.
        if (Reunion == id && Estado == Estado.Acta) Nueva(); // el acta que se está viendo sale con la reunión
        else Poner(() => { }); // y sale de las recientes
    }

    // --- Envíos al servidor ------------------------------------------------

    /// <summary>
    /// Crea la reunión <paramref name="id"/> en el servidor.
    /// </summary>
    private async Task CrearEnFondo(Guid id)
    {
        try { await _seguimiento.Crear(id); }
        catch (ErrorNube e) { Registro.Escribir($"crear {id}: {e.Tipo}"); }
    }

    // --- El arranque: terminar lo que se quedó a medio camino -----

    /// <summary>
    /// Codifica el audio que quedó sin codificar en las carpetas que no se están grabando.
    /// </summary>
    private void CodificarSueltos()
    {
        // Folders still marked "grabando" are skipped. Each meeting is encoded separately, so one
        // failure only affects that meeting.
        foreach (var id in _carpeta.ConPcm().Where(id => !_carpeta.Tiene(id, "grabando")))
        {
            try { PistaEnDisco.CodificarPendientes(_carpeta, id, new CodificadorAac()); }
            catch (Exception e) { Registro.Escribir($"pendiente {id}: audio sin codificar ({e.GetType().Name})"); }
        }
    }

    private async Task Refrescar()
    {
        try { await _cuenta.Refrescar(); Poner(() => { }); }
        catch (ErrorNube e) { Registro.Escribir($"yo: {e.Tipo}"); }
    }

    /// <summary>
    /// Limpia, codifica lo suelto y cierra las reuniones que quedaron pendientes. Si ya hay
    /// una pasada en marcha, no hace nada.
    /// </summary>
    private async Task TerminarPendientes() => await EnFondo(TerminarPendientesDentro);

    /// <summary>El de <see cref="TerminarPendientes"/>, de una pasada en una.</summary>
    private async Task TerminarPendientesDentro()
    {
        // WaitAsync(0) does not wait. A second pass that arrives while one is running returns at
        // once instead of queuing behind it.
        if (!await _enFondo.WaitAsync(0)) return;
        try
        {
            // After a restart the user may still be unknown. Without it, Pendientes and the orphan
            // sweep would run with a null owner.
            if (_cuenta.Usuario == null) await Refrescar();

            // La grabación en curso queda apuntada a la cuenta actual.
            if (_grabacion is { } g) _carpeta.ApuntarCuenta(g.Id, _cuenta.Usuario?.Id);

            await Task.Run(_seguimiento.LimpiarConActa);

            // The id is read once before the sweep, so the folder of a live recording is never
            // treated as an orphan.
            var grabando = _grabacion?.Id; // la que se está grabando no se barre
            await Task.Run(() => _carpeta.BorrarHuerfanas(DateTime.UtcNow, grabando));

            await Task.Run(CodificarSueltos);

            // ToList takes a snapshot so the loop is not disturbed while meetings close. EsAjena
            // leaves out the meeting being viewed and the one being recorded, since those are
            // closed by their own path.
            foreach (var id in _seguimiento.Pendientes(_cuenta.Usuario?.Id).Where(id => EsAjena(id)).ToList())
                try
                {
                    await _seguimiento.Cerrar(id);
                    var acta = await _seguimiento.EsperarActa(id);
                    Registro.Escribir($"pendiente {id} cerrada");
                    Historial.Apuntar(acta);
                    AvisarActa(id, acta);
                    Poner(() => { });
                    await EnviarAutomatico(id, avisar: false);
                }
                catch (ErrorNube e) { Registro.Escribir($"pendiente {id}: {e.Tipo} {e.Codigo}"); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
                    { Registro.Escribir($"pendiente {id}: {e.GetType().Name}"); }
        }
        finally { _enFondo.Release(); }
    }

    /// <summary>
    /// Ejecuta una acción de la cuenta marcando la ventana como ocupada; el error de la nube
    /// queda como mensaje.
    /// </summary>
    private async Task Hacer(Func<Task> accion)
    {
        Poner(() => { Ocupado = true; Mensaje = null; });
        try { await accion(); }
        catch (ErrorNube e) { Mensaje = T.Error(e); }
        finally { Poner(() => Ocupado = false); }
    }

    /// <summary>
    /// Un error que no es del cierre: sin reunión, Reintentar vuelve a arrancar en vez de
    /// cerrar otra vez la última.
    /// </summary>
    private void Fallo(string mensaje)
        => Poner(() => { Reunion = null; Mensaje = mensaje; Estado = Estado.Error; });

    /// <summary>
    /// Aplica un cambio en el hilo de la ventana y avisa con <see cref="Cambio"/>.
    /// </summary>
    private void Poner(Action cambio)
    {
        // On the window thread the change and the Cambio event run inline, before Poner returns.
        if (_ui.HasThreadAccess)
        {
            cambio();
            Cambio?.Invoke();
            return;
        }
        // Off the window thread the change is queued rather than run, so it applies after Poner
        // returns. A caller must not read the property back right away expecting the new value.
        _ui.TryEnqueue(() => { cambio(); Cambio?.Invoke(); });
    }

    /// <summary>
    /// Cuenta una tarea entre los trabajos en marcha mientras dura.
    /// </summary>
    private async Task EnFondo(Func<Task> trabajo)
    {
        // The counter is only added to and taken from here, and the finally keeps it balanced even
        // when the work throws.
        _trabajos++;
        try { await trabajo(); }
        finally { _trabajos--; }
    }

    /// <summary>
    /// Si la reunión no es la que se está viendo ni la que se está grabando.
    /// </summary>
    private bool EsAjena(Guid id) =>
        id != Reunion && id != _grabacion?.Id;
}
