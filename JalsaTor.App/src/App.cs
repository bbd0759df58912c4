using System.Diagnostics;
using JalsaTor.Nucleo;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace JalsaTor.App;

/// <summary>
/// La aplicación, sin XAML: pone en marcha el modelo, los avisos, la bandeja, la puerta de las
/// actualizaciones y la ventana, y atiende lo que le pasa otra copia que se abre.
/// </summary>
internal sealed class App(bool alIniciar, string[] args) : Application
{
    /// <summary>Lo que se espera, como mucho, a lo que queda en marcha al salir.</summary>
    private static readonly TimeSpan EsperaSalir = TimeSpan.FromSeconds(10);

    private DispatcherQueue _ui = null!;
    private Modelo _modelo = null!;
    private PuertaActualizacion _puerta = null!;
    private VentanaPanel _panel = null!;
    private Bandeja _bandeja = null!;
    private VentanaActa? _acta;
    private VentanaAjustes? _ajustes;
    private readonly DispatcherTimer _mirar = new() { Interval = PuertaActualizacion.Intervalo };
    private readonly DispatcherTimer _revisar = new() { Interval = PuertaActualizacion.IntervaloEspera };
    private bool _grabando;

    protected override void OnLaunched(LaunchActivatedEventArgs e)
    {
        // Marca busca sus estilos en los recursos de la aplicación.
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        _ui = DispatcherQueue.GetForCurrentThread();

        var notificaciones = new Notificaciones(id => _ui.TryEnqueue(() => _ = AbrirReunion(id)));
        _modelo = new Modelo(_ui, notificaciones.Mostrar);
        // El instalador de Velopack es Update.exe: mientras corre, la versión nueva espera.
        _puerta = new PuertaActualizacion(new FuenteVelopack(), () => Process.GetProcessesByName("Update").Length > 0);
        _panel = new VentanaPanel(_modelo, _puerta, AbrirReunion, AbrirAjustes);
        notificaciones.Iniciar();

        _bandeja = new Bandeja("JalsaTor.ico", Menu, _panel.Traer);
        Sistema.IconoALaVista();
        _modelo.Cambio += CambiarBandeja;

        // Otra copia que se abre pasa aquí lo suyo: la vuelta de Google, o traer la ventana.
        Sistema.AlPedirPaso(otros => _ui.TryEnqueue(() => Paso(otros)));
        if (args.Any(Google.EsVuelta)) Paso(args);
        else if (!alIniciar) _panel.Traer();

        _mirar.Tick += (_, _) => _ = _puerta.Mirar();
        _revisar.Tick += (_, _) => _puerta.Revisar();   // solo hace algo mientras espera al instalador
        _mirar.Start();
        _revisar.Start();
        _ = Arrancar();
    }

    private async Task Arrancar()
    {
        await _modelo.Arrancar();
        await _puerta.Arrancar();
    }

    private void Paso(string[] otros)
    {
        var vueltas = otros.Where(Google.EsVuelta).ToList();
        foreach (var vuelta in vueltas) _modelo.VueltaDeGoogle(vuelta);
        if (vueltas.Count == 0) _panel.Traer();
    }

    private IReadOnlyList<Bandeja.Opcion> Menu()
    {
        var abre = Sistema.AbreAlIniciar();
        return
        [
            new($"{T.Panel}\t{T.Atajo}", _panel.Traer),
            _modelo.EstaGrabando
                ? new(T.Terminar, () => _ = _modelo.Terminar())
                : new(T.Grabar, () => _modelo.Grabar(), Activa: _panel.PuedeGrabar),
            new(T.AjustesMenu, AbrirAjustes),
            new(T.AbrirAlIniciar, () => Sistema.AbrirAlIniciar(!abre), Marcada: abre),
            new(T.Salir, () => _ = Salir()),
        ];
    }

    /// <summary>El icono y su texto dicen si se está grabando.</summary>
    private void CambiarBandeja()
    {
        if (_grabando == _modelo.EstaGrabando) return;
        _grabando = _modelo.EstaGrabando;
        _bandeja.Cambiar(_grabando ? "Grabando.ico" : "JalsaTor.ico", _grabando ? $"JalsaTor · {T.Grabando}" : "JalsaTor");
    }

    /// <summary>Al pulsar un aviso o una reciente: la ventana y, si lleva una reunión, su acta.</summary>
    private async Task AbrirReunion(Guid? id)
    {
        _panel.Traer();
        if (id is not { } reunion) return;
        try { AbrirActa(await _modelo.Nube.Acta(reunion)); }
        catch (ErrorNube e)
        {
            Registro.Escribir($"abrir reunión {reunion}: {e.Tipo} {e.Codigo}");
            _modelo.Avisar(T.NoAbrirReunion, true);
        }
    }

    /// <summary>Una ventana cerrada no vuelve a abrirse: se hace otra.</summary>
    private void AbrirActa(ActaLista acta)
    {
        if (_acta is null)
        {
            _acta = new VentanaActa(_modelo);
            _acta.Closed += (_, _) => _acta = null;
        }
        _acta.Ensenar(acta);
    }

    private void AbrirAjustes()
    {
        if (_ajustes is null)
        {
            _ajustes = new VentanaAjustes(_modelo, () => _ = Salir(volverAAbrir: true));
            _ajustes.Closed += (_, _) => _ajustes = null;
        }
        _ajustes.Ensenar();
    }

    /// <summary>
    /// Para la grabación, da un rato a lo que queda en marcha y se va; con
    /// <paramref name="volverAAbrir"/>, se abre otra vez (así se aplica el idioma).
    /// </summary>
    private async Task Salir(bool volverAAbrir = false)
    {
        await _modelo.Salir();
        var reloj = Stopwatch.StartNew();
        while (_modelo.TrabajandoEnFondo && reloj.Elapsed < EsperaSalir) await Task.Delay(200);
        _bandeja.Dispose();
        Sistema.SoltarInstancia();
        if (volverAAbrir) Process.Start(Environment.ProcessPath!);
        Exit();
    }
}
