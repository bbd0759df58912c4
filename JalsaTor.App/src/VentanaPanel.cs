/*
 * Rebuilds the whole content of the window whenever the model or the update gate changes. Pintar
 * empties the stack panel and picks a screen from the model's state, or the update screen. Each
 * screen adds its pieces through Titulo, Texto, Barra and Boton. Buttons added through Boton are
 * disabled together while the model is busy, and anything added straight to _cuerpo is left alone.
 * While recording, a 250 ms timer refreshes the clock and the two level bars in place instead of
 * repainting.
 */
using JalsaTor.Captura;
using JalsaTor.Nucleo;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace JalsaTor.App;

/// <summary>
/// La ventana de JalsaTor: enseña el Modelo según su Estado (entrar, grabar, subir, el acta) y,
/// mientras la puerta de las actualizaciones tapa, solo la actualización. Cerrarla la esconde:
/// JalsaTor sigue en la bandeja.
/// </summary>
internal sealed class VentanaPanel : VentanaMarca
{
    private readonly Modelo _modelo;
    private readonly PuertaActualizacion _puerta;
    private readonly Func<Guid?, Task> _abrirReunion;
    private readonly Action _abrirAjustes;
    /// <summary>
    /// Every painted element lives here; Pintar clears it on each change, so nothing added to it
    /// survives a repaint.
    /// </summary>
    private readonly StackPanel _cuerpo = new() { Spacing = Marca.Hueco, Padding = new(32, 24, 32, 24) };
    /// <summary>
    /// The buttons of the current paint that must go inactive while the model is busy; cleared and
    /// refilled together with _cuerpo.
    /// </summary>
    private readonly List<Button> _botones = [];
    /// <summary>Lo escrito sigue ahí aunque la pantalla se repinte.</summary>
    private readonly TextBox _correo = new() { Header = T.Correo, PlaceholderText = T.CorreoEjemplo, InputScope = Teclado(Microsoft.UI.Xaml.Input.InputScopeNameValue.EmailSmtpAddress) };
    private readonly TextBox _codigo = new() { Header = T.Codigo, InputScope = Teclado(Microsoft.UI.Xaml.Input.InputScopeNameValue.Number) };
    /// <summary>El reloj y los niveles cambian sin avisar: se miran varias veces por segundo.</summary>
    private readonly DispatcherTimer _medir = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// The clock and bars from the last recording screen; Medir writes to them, and the timer that
    /// calls Medir runs only after PintarGrabando has set them.
    /// </summary>
    private TextBlock? _reloj;
    private ProgressBar? _micro, _sistema;
    /// <summary>
    /// True once a browser sign-in has been started; Pintar resets it as soon as the model is no
    /// longer busy.
    /// </summary>
    private bool _enNavegador;

    public VentanaPanel(Modelo modelo, PuertaActualizacion puerta, Func<Guid?, Task> abrirReunion, Action abrirAjustes)
        : base(440, 640, 360, 480)
    {
        _modelo = modelo;
        _puerta = puerta;
        _abrirReunion = abrirReunion;
        _abrirAjustes = abrirAjustes;
        Title = "JalsaTor";
        Montar(new ScrollViewer { Content = _cuerpo });
        AppWindow.Closing += (_, e) => { e.Cancel = true; AppWindow.Hide(); };
        // The model's changes repaint directly, while the gate's changes are queued onto the
        // window's dispatcher, so that repaint runs on its UI thread whichever thread raises the
        // event.
        _modelo.Cambio += Pintar;
        _puerta.Cambio += () => DispatcherQueue.TryEnqueue(Pintar);
        _medir.Tick += (_, _) => Medir();
        // The first paint, before either event has fired, shows whatever state the model starts
        // in.
        Pintar();
    }

    /// <summary>
    /// Se puede empezar a grabar: lista (o con una reunión que no se pudo cerrar y que se deja
    /// para luego), con horas y sin la puerta tapando.
    /// </summary>
    public bool PuedeGrabar => (_modelo.Estado is Estado.Lista or Estado.Acta || _modelo.Estado == Estado.Error && _modelo.Reunion is not null)
        && !_modelo.SinHoras && !_puerta.Tapa;

    private void Pintar()
    {
        // Captured before the clear and disposed when the method returns, after the new children
        // exist, so focus can return to the same position in the panel.
        using var foco = MantenerFoco(_cuerpo);
        _cuerpo.Children.Clear();
        _botones.Clear();
        // Stopped on every paint; only PintarGrabando starts it again, so Medir never runs on
        // another screen.
        _medir.Stop();
        if (!_modelo.Ocupado) _enNavegador = false;

        // While recording the update screen is never shown, so a pending update cannot hide the
        // button that ends the recording.
        if (_puerta.Tapa && !_modelo.EstaGrabando) PintarPuerta();
        else
        {
            switch (_modelo.Estado)
            {
                case Estado.Arrancando: Titulo(T.Cargando); break;
                case Estado.Fuera: PintarFuera(); break;
                case Estado.Codigo: PintarCodigo(); break;
                case Estado.Lista: PintarLista(); break;
                case Estado.Grabando: PintarGrabando(); break;
                case Estado.Subiendo:
                    Titulo(T.Subiendo);
                    // A fraction between 0 and 1: 0.42 shows 42 and fills the bar to 0.42 of its
                    // maximum of 1. Without it, only the title shows.
                    if (_modelo.Importando is { } leido)
                    {
                        Texto(T.LeyendoArchivo((int)(leido * 100)));
                        Barra(leido, 1);
                    }
                    break;
                case Estado.Procesando:
                    Titulo(T.Procesando);
                    Texto(T.ProcesandoDetalle, atenuado: true);
                    if (_modelo.Progreso is { } p)
                    {
                        if (p.EnCurso is { } paso) Texto(T.Paso(paso));
                        Barra(p.Fraccion, 1);
                    }
                    break;
                case Estado.Acta:
                    Titulo(T.Acta);
                    // Se lee de la nube, con lo marcado y respondido desde que llegó.
                    if (_modelo.Reunion is { } id) Boton(Marca.Principal(T.AbrirActa, () => _ = _abrirReunion(id)));
                    Boton(Marca.Secundario(T.Nueva, _modelo.Nueva));
                    AvisoCorreo();
                    break;
                case Estado.Error:
                    // Con una reunión a medio cerrar se vuelve a cerrar, o se deja y se graba otra;
                    // si no, se vuelve a arrancar.
                    Boton(Marca.Principal(T.Reintentar, () => _ = _modelo.Reunion is null ? _modelo.Arrancar() : _modelo.Reintentar()));
                    if (_modelo.Reunion is not null) Boton(Marca.Secundario(T.Nueva, _modelo.Nueva));
                    break;
            }
            // The model's message goes in red under any state's content, but not on the update
            // screen.
            if (_modelo.Mensaje is { } mensaje) Texto(mensaje).Foreground = new SolidColorBrush(Marca.RojoHondo);
        }
        // The &= keeps a button that a screen already turned off (Grabar when PuedeGrabar is
        // false) off, and turns every registered button off while the model is busy.
        foreach (var boton in _botones) boton.IsEnabled &= !_modelo.Ocupado;
    }

    private void PintarPuerta()
    {
        Titulo(T.HayQueActualizar);
        Texto(T.HayQueActualizarDetalle(_puerta.Version));
        Texto(_puerta.Fase switch
        {
            FaseActualizacion.Buscando => T.BuscandoVersion,
            FaseActualizacion.Bajando => T.Descargando,
            FaseActualizacion.Instalando => T.Instalando,
            _ => T.NoSeBajo,
        }, atenuado: true);
        // Here progress runs from 0 to 100, not from 0 to 1 like the model's fractions.
        if (_puerta.Fase == FaseActualizacion.Bajando) Barra(_puerta.Progreso, 100);
        // Only a failed download or check offers a retry, which runs the gate's check again.
        if (_puerta.Fase == FaseActualizacion.Fallo) Boton(Marca.Principal(T.Reintentar, () => _ = _puerta.Mirar()));
    }

    private void PintarFuera()
    {
        Titulo(T.Bienvenida);
        if (_modelo.ConGoogle)
        {
            // Added without Boton when a browser sign-in is waiting, so the button stays enabled
            // even though the model is busy.
            var google = Marca.Secundario(T.ConGoogle, () => EnNavegador(_modelo.EntrarConGoogle));
            // Con el navegador fuera se puede volver a pedir: la vez anterior se rinde.
            if (_enNavegador) _cuerpo.Children.Add(google); else Boton(google);
        }
        if (_modelo.ConMicrosoft) Boton(Marca.Secundario(T.ConMicrosoft, () => EnNavegador(_modelo.EntrarConMicrosoft)));
        if (_enNavegador) Texto(T.EsperandoGoogle, atenuado: true);
        Texto(T.ConCorreo, atenuado: true);
        _cuerpo.Children.Add(_correo);
        // The address is read from the box at the moment of the click, not when the screen is
        // painted.
        var continuar = Marca.Principal(T.Continuar, () => _ = _modelo.PedirCodigo(_correo.Text));
        // Y con el correo también: pedir el código deja a Google.
        if (_enNavegador) _cuerpo.Children.Add(continuar); else Boton(continuar);
    }

    private void EnNavegador(Func<Task> entrar)
    {
        // Set before signing in so the repaint that the sign-in triggers already shows the waiting
        // text and leaves the retry buttons enabled.
        _enNavegador = true;
        _ = entrar();
    }

    private void PintarCodigo()
    {
        Texto(T.CodigoEnviado(_modelo.Correo));
        _cuerpo.Children.Add(_codigo);
        // Reads the code box when clicked; the box itself is kept between repaints.
        Boton(Marca.Principal(T.Entrar, () => _ = _modelo.Entrar(_codigo.Text)));
        Boton(Marca.Secundario(T.OtroCorreo, _modelo.OtroCorreo));
    }

    private void PintarLista()
    {
        Titulo(T.Listo);
        Texto(T.ListoDetalle, atenuado: true);
        Boton(Marca.Principal(T.Grabar, () => _modelo.Grabar())).IsEnabled = PuedeGrabar;
        if (_modelo.SinHoras)
        {
            Texto(T.SinHoras);
            Boton(Marca.Secundario(T.VerPlanes, _abrirAjustes));
        }
        else if (_modelo.Derecho is { } derecho)
        {
            // Como en los ajustes: en el plan gratis sin horas cuenta la prueba.
            if (derecho.Plan != "gratis" || derecho.SegundosQuedan > 0) Texto(T.Quedan(derecho.SegundosQuedan), atenuado: true);
            // LineaPrueba gives null when there is no trial line to show.
            if (derecho.Plan == "gratis" && T.LineaPrueba(derecho.Prueba) is { } prueba) Texto(prueba, atenuado: true);
        }
        Boton(Marca.Secundario(T.SubirGrabacion, () => _ = Subir()));

        var enviar = new ToggleSwitch { Header = T.EnviarActaAlTerminar, OnContent = T.Si, OffContent = T.No, IsOn = _modelo.Ajustes.EnviarActaAlTerminar };
        // The switch writes straight to the settings, and the setter saves the file right away.
        enviar.Toggled += (_, _) => _modelo.Ajustes.EnviarActaAlTerminar = enviar.IsOn;
        _cuerpo.Children.Add(enviar);
        AvisoCorreo();

        // With no recent meetings, neither the heading nor any entries are added.
        var recientes = _modelo.Historial.Todas();
        if (recientes.Count == 0) return;
        _cuerpo.Children.Add(Marca.Etiqueta(T.Recientes, "BodyStrongTextBlockStyle"));
        foreach (var r in recientes)
            Boton(Marca.Secundario($"{T.Titulo(r.Titulo)} · {r.Fecha.ToLocalTime():g}", () => _ = _abrirReunion(r.Id)));
    }

    private void PintarGrabando()
    {
        Titulo(T.Grabando);
        // Kept in a field so Medir can change its text without rebuilding the screen.
        _reloj = Marca.Etiqueta(T.Reloj(_modelo.Segundos), "TitleTextBlockStyle");
        _cuerpo.Children.Add(_reloj);
        Texto(T.Micro, atenuado: true);
        _micro = Barra(_modelo.NivelMic, 1);
        Texto(T.Sistema, atenuado: true);
        _sistema = Barra(_modelo.NivelSistema, 1);
        if (_modelo.OtrosCallados) Texto(T.OtrosCallados);
        if (_modelo.EscrituraFallando) Texto(T.SinDisco).Foreground = new SolidColorBrush(Marca.RojoHondo);
        if (_modelo.Reanudada) Texto(T.Reanudada, atenuado: true);
        Boton(Marca.Principal(T.Terminar, () => _ = _modelo.Terminar(), peligro: true));
        // Started only after the clock and both bars exist, which Medir relies on.
        _medir.Start();
    }

    private void Medir()
    {
        if (_reloj is not null) _reloj.Text = T.Reloj(_modelo.Segundos);
        if (_micro is not null) _micro.Value = _modelo.NivelMic;
        if (_sistema is not null) _sistema.Value = _modelo.NivelSistema;
    }

    private void AvisoCorreo()
    {
        // Nothing is shown when there is no mail notice; an error notice is coloured red.
        if (_modelo.AvisoCorreo is not { } aviso) return;
        var texto = Texto(aviso);
        if (_modelo.AvisoCorreoEsError) texto.Foreground = new SolidColorBrush(Marca.RojoHondo);
    }

    /// <summary>Una grabación hecha en otro sitio, de los formatos que se leen.</summary>
    private async Task Subir()
    {
        var selector = new FileOpenPicker();
        foreach (var extension in LectorArchivo.Extensiones) selector.FileTypeFilter.Add(extension);
        // A desktop WinUI picker needs an owner window handle before it can open.
        InitializeWithWindow.Initialize(selector, WindowNative.GetWindowHandle(this));
        // Cancelling the picker gives null, and nothing is imported.
        if (await selector.PickSingleFileAsync() is { } archivo) await _modelo.Importar(archivo.Path);
    }

    private void Titulo(string texto) => _cuerpo.Children.Add(Marca.Etiqueta(texto, "TitleTextBlockStyle"));

    private TextBlock Texto(string texto, bool atenuado = false)
    {
        var etiqueta = Marca.Etiqueta(texto, "BodyTextBlockStyle", atenuado);
        _cuerpo.Children.Add(etiqueta);
        return etiqueta;
    }

    private ProgressBar Barra(double valor, double maximo)
    {
        var barra = new ProgressBar { Value = valor, Maximum = maximo };
        _cuerpo.Children.Add(barra);
        return barra;
    }

    private Button Boton(Button boton)
    {
        _cuerpo.Children.Add(boton);
        _botones.Add(boton);
        return boton;
    }

    /// <summary>
    /// Builds an input scope with a single name, which sets the touch keyboard for the text box.
    /// </summary>
    private static Microsoft.UI.Xaml.Input.InputScope Teclado(Microsoft.UI.Xaml.Input.InputScopeNameValue tipo)
        => new() { Names = { new Microsoft.UI.Xaml.Input.InputScopeName(tipo) } };
}
