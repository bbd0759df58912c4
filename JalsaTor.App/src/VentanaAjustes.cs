/*
 * Shows a settings window with four card sections: account, plan and hours, AI connections, and
 * app language. The account, plan and AI cards are torn down and rebuilt from the model's state
 * each time the model raises Cambio, and whenever one of this window's own actions changes local
 * state. Account deletion, payment and unlinking run asynchronously, record any cloud error in a
 * per-section error field, and repaint their section when they finish. AI connections are re-read
 * every three seconds once Ensenar starts the timer, and again whenever the window is activated.
 * The language card is built once and keeps itself up to date through its own Cambio handler.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using JalsaTor.Nucleo;
using WinRT.Interop;

namespace JalsaTor.App;

/// <summary>Ajustes: cuenta, plan y horas, conexiones con las IAs e idioma.</summary>
internal sealed class VentanaAjustes : VentanaMarca
{
    private readonly Modelo _modelo;
    private readonly Action _volverAAbrir;          // reabre la app para aplicar el idioma
    private readonly StackPanel _contenido;
    private readonly StackPanel _cuenta;
    private readonly StackPanel _plan;
    private readonly StackPanel _ias;
    private readonly DispatcherTimer _mirarIas;     // refresca las conexiones mientras la ventana está a la vista
    /// <summary>
    /// Null until the first successful read, which shows the loading label; a failed read keeps
    /// whatever list was there before.
    /// </summary>
    private List<ConexionIa>? _conexiones;
    /// <summary>
    /// Switches the account card between the normal buttons and the delete-confirmation row.
    /// </summary>
    private bool _confirmandoBorrar;
    /// <summary>
    /// One-shot request read by the next PintarCuenta so focus lands on Cancel when the
    /// confirmation row first appears.
    /// </summary>
    private bool _enfocarCancelar;
    /// <summary>
    /// Shared by account deletion and payment: while it is true, their buttons are disabled and new
    /// calls to BorrarCuenta or Pagar return at once.
    /// </summary>
    private bool _trabajando;
    /// <summary>
    /// Each card keeps its own error text, so it survives repaints until the action that owns it
    /// clears it.
    /// </summary>
    private string? _errorCuenta;
    private string? _errorPlan;
    private string? _errorIas;

    public VentanaAjustes(Modelo modelo, Action volverAAbrir) : base(560, 720, 440, 480)
    {
        _modelo = modelo;
        _volverAAbrir = volverAAbrir;
        Title = T.Ajustes;

        _contenido = new StackPanel { Spacing = Marca.Hueco, MaxWidth = 640, Padding = new(32, 8, 32, 24) };
        _cuenta = new StackPanel { Spacing = 8 };
        _plan = new StackPanel { Spacing = 8 };
        _ias = new StackPanel { Spacing = 8 };

        _contenido.Children.Add(Marca.Etiqueta(T.Ajustes, "TitleTextBlockStyle"));
        _contenido.Children.Add(Seccion(T.CuentaTitulo, _cuenta));
        _contenido.Children.Add(Seccion(T.PlanYHoras, _plan));
        _contenido.Children.Add(Seccion(T.ConectarTitulo, _ias));
        // The language card is added as a finished control, not through Pintar, so model changes
        // never rebuild it or reset the open combo box.
        _contenido.Children.Add(Seccion(T.IdiomaTitulo, Idiomas()));

        // En un panel scrollable: el contenido crece con las IAs y no ha de empujar la ventana.
        Montar(new ScrollViewer { Content = _contenido });

        // The timer is not started here: Ensenar starts it and Closed stops it.
        _mirarIas = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _mirarIas.Tick += (_, _) => MirarIas();
        // El derecho se mira al recuperar el foco, no con un tirón fijo.
        Activated += (_, e) =>
        {
            // Both kinds of activation, by code and by pointer, pass this check; only losing focus
            // is ignored.
            if (e.WindowActivationState != WindowActivationState.Deactivated)
            { _ = _modelo.RefrescarDerecho(); MirarIas(); }
        };
        // This subscription is paired with the removal on Closed; otherwise the model would keep a
        // reference to the closed window and go on repainting it.
        _modelo.Cambio += Pintar;
        Closed += (_, _) => { _mirarIas.Stop(); _modelo.Cambio -= Pintar; };
        // The first paint fills the cards before the model raises any change.
        Pintar();
    }

    /// <summary>
    /// Once started, the timer keeps running until the window closes, even while the window sits
    /// behind others.
    /// </summary>
    public void Ensenar()
    {
        // Las conexiones se vuelven a mirar mientras la ventana sigue abierta, sin reabrir el panel.
        _mirarIas.Start();
        Traer();
    }

    /// <summary>
    /// Wraps a bold title and its content in one card.
    /// </summary>
    private static Border Seccion(string titulo, UIElement contenido)
    {
        var s = new StackPanel { Spacing = 10 };
        s.Children.Add(Marca.Etiqueta(titulo, "BodyStrongTextBlockStyle"));
        s.Children.Add(contenido);
        return Marca.Tarjeta(s);
    }

    /// <summary>
    /// El foco se mantiene dentro de cada zona: el refresco tira y rehace sus controles.
    /// </summary>
    private void Pintar()
    {
        PintarCuenta();
        PintarPlan();
        PintarIas();
    }

    private void PintarCuenta()
    {
        using var foco = MantenerFoco(_cuenta);
        var c = _cuenta.Children;
        c.Clear();
        // Without an account, only the "no account" label is shown; the early return also skips
        // any pending account error.
        if (_modelo.CorreoCuenta is not { } correo)
        {
            c.Add(Marca.Etiqueta(T.SinCuenta, "BodyTextBlockStyle", atenuado: true));
            return;
        }
        c.Add(Marca.Etiqueta(correo, "BodyTextBlockStyle"));
        // These buttons depend only on _trabajando; the recording check is made again inside
        // BorrarCuenta.
        if (_confirmandoBorrar)
        {
            c.Add(Marca.Etiqueta(T.BorrarCuentaDetalle, "BodyTextBlockStyle"));
            var fila = Fila();
            var cancelar = Marca.Secundario(T.Cancelar, () => { _confirmandoBorrar = false; PintarCuenta(); });
            var borrar = Marca.Principal(T.BorrarParaSiempre, () => _ = BorrarCuenta(), peligro: true);
            foreach (var b in new Button[] { cancelar, borrar }) { b.IsEnabled = !_trabajando; b.HorizontalAlignment = HorizontalAlignment.Left; fila.Children.Add(b); }
            c.Add(fila);
            if (_enfocarCancelar) foco.En = cancelar;
            // The flag is consumed even when Cancel is not created, so later repaints caused by
            // Cambio do not pull focus back again.
            _enfocarCancelar = false;
        }
        else
        {
            var fila = Fila();
            var cerrar = Marca.Secundario(T.CerrarSesion, () => _modelo.CerrarSesion());
            var borrarCuenta = Marca.Secundario(T.BorrarCuenta, () =>
            { _confirmandoBorrar = true; _errorCuenta = null; _enfocarCancelar = true; PintarCuenta(); });
            // La acción que destruye la cuenta se pinta roja.
            borrarCuenta.Foreground = new SolidColorBrush(Marca.RojoHondo);
            // Grabando no se cierra sesión ni se borra la cuenta.
            foreach (var b in new Button[] { cerrar, borrarCuenta })
            { b.IsEnabled = !_modelo.EstaGrabando && !_trabajando; b.HorizontalAlignment = HorizontalAlignment.Left; fila.Children.Add(b); }
            c.Add(fila);
        }
        if (_errorCuenta is not null) c.Add(Error(_errorCuenta));
    }

    private async Task BorrarCuenta()
    {
        // Guards against a double click and against deleting while recording, even if the button
        // state is stale.
        if (_trabajando || _modelo.EstaGrabando) return;
        _trabajando = true;
        _errorCuenta = null;
        // Repaints before the await so both buttons show as disabled while the request runs.
        PintarCuenta();
        try
        {
            await _modelo.BorrarCuenta();
            _confirmandoBorrar = false;
            // Closing fires the Closed handlers, which stop the timer and remove the Cambio
            // subscriptions.
            Close();
        }
        catch (ErrorNube ex)
        {
            Registro.Escribir($"cuenta_borrar: {ex.Tipo} {ex.Codigo}");
            _errorCuenta = T.NoBorradaCuenta;      // la cuenta sigue viva: hay que poder volver
        }
        finally { _trabajando = false; PintarCuenta(); }
    }

    private void PintarPlan()
    {
        using var foco = MantenerFoco(_plan);
        var c = _plan.Children;
        c.Clear();
        if (_modelo.CorreoCuenta is null) return;       // sin cuenta no hay plan de nadie
        if (_modelo.Derecho is not { } d)               // aún no llegó
        {
            var mirando = Fila();
            mirando.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16 });
            mirando.Children.Add(Marca.Etiqueta(T.MirandoPlan, "BodyTextBlockStyle", atenuado: true));
            c.Add(mirando);
            return;
        }

        c.Add(Marca.Etiqueta(T.NombrePlan(d.Plan), "BodyStrongTextBlockStyle"));
        // Remaining time is hidden only on the free plan with nothing left: "gratis" with 0
        // seconds shows no line, while "pro" with 0 shows it.
        if (d.Plan != "gratis" || d.SegundosQuedan > 0)
            c.Add(Marca.Etiqueta(T.Quedan(d.SegundosQuedan), "BodyTextBlockStyle"));
        if (d.SegundosIncluidos > 0)
        {
            // Value is capped at Maximum, so 4000 seconds used of 3600 fills the bar, while the
            // caption below still reports the real 4000.
            var barra = new ProgressBar { Maximum = d.SegundosIncluidos, Value = Math.Min(d.SegundosUsados, d.SegundosIncluidos) };
            AutomationProperties.SetName(barra, T.HorasUsadas);
            c.Add(barra);
            c.Add(Marca.Etiqueta(T.HasUsado(d.SegundosUsados, d.SegundosIncluidos), "CaptionTextBlockStyle", atenuado: true));
        }
        if (d.SegundosExtra > 0)
            c.Add(Marca.Etiqueta(T.HorasExtra(d.SegundosExtra), "CaptionTextBlockStyle", atenuado: true));
        // The trial line appears only on the free plan, and only when T.LineaPrueba returns text
        // for d.Prueba.
        if (d.Plan == "gratis" && T.LineaPrueba(d.Prueba) is { } prueba)
            c.Add(Marca.Etiqueta(prueba, "BodyTextBlockStyle", atenuado: true));

        var fila = Fila();
        // Any plan other than these two adds no buttons, so the empty row is not added.
        switch (d.Plan)
        {
            case "gratis":
                // This button's own action is empty; the menu attached by Comprar is what it
                // opens.
                fila.Children.Add(Comprar(Marca.Principal(T.PasarAPro, () => { }), new[] { "pro-mes", "pro-anual" }));
                break;
            case "pro":
                fila.Children.Add(Comprar(Marca.Secundario(T.ComprarHoras, () => { }), new[] { "horas-5", "horas-10", "horas-25" }));
                // Null means no product is bought and the subscription management page opens
                // instead.
                var gestionar = Marca.Secundario(T.GestionarSuscripcion, () => _ = Pagar(null));
                gestionar.HorizontalAlignment = HorizontalAlignment.Left;
                gestionar.IsEnabled = !_trabajando;
                fila.Children.Add(gestionar);
                break;
        }
        if (fila.Children.Count > 0) c.Add(fila);
        if (_errorPlan is not null) c.Add(Error(_errorPlan));
    }

    // Un MenuFlyout con un elemento por producto.
    private Button Comprar(Button b, string[] productos)
    {
        var menu = new MenuFlyout();
        foreach (var p in productos)
        {
            var item = new MenuFlyoutItem { Text = T.Producto(p) };
            item.Click += (_, _) => _ = Pagar(p);
            menu.Items.Add(item);
        }
        b.Flyout = menu;
        b.HorizontalAlignment = HorizontalAlignment.Left;
        b.Padding = new(20, 0, 20, 0);
        b.IsEnabled = !_trabajando;
        return b;
    }

    /// <summary>Producto concreto, o null: sin compra, la página de gestionar la suscripción.</summary>
    private async Task Pagar(string? producto)
    {
        if (_trabajando) return;
        _trabajando = true;
        _errorPlan = null;
        // The plan card is not repainted before this await; the cleared error and re-enabled
        // buttons appear in the finally repaint.
        try { await _modelo.AbrirPago(producto); }
        catch (ErrorNube ex)
        {
            Registro.Escribir($"pago: {ex.Tipo} {ex.Codigo}");
            _errorPlan = T.NoPago;
        }
        finally { _trabajando = false; PintarPlan(); }
    }

    /// <summary>
    /// The timer and the activation handler discard the returned task, while Desconectar awaits it.
    /// </summary>
    private async Task MirarIas()
    {
        if (_modelo.CorreoCuenta is null) return;     // sin cuenta no hay conexiones que mirar
        // The error text is cleared only when another unlink starts, so a failed unlink stays
        // visible through the re-reads that follow it.
        try { _conexiones = await _modelo.Conexiones(); }
        catch (ErrorNube ex)
        {
            Registro.Escribir($"conexiones: {ex.Tipo} {ex.Codigo}");
            // Sin dato nuevo se queda la lista anterior.
        }
        // Repaints after a failure too, showing the old list together with any unlink error.
        PintarIas();
    }

    private void PintarIas()
    {
        using var foco = MantenerFoco(_ias);
        var c = _ias.Children;
        c.Clear();
        if (_modelo.CorreoCuenta is null) return;      // la caja es de la cuenta
        if (_conexiones is not { } conexiones)         // aún no llegaron
        {
            c.Add(Marca.Etiqueta(T.Cargando, "BodyTextBlockStyle", atenuado: true));
            return;
        }
        var cuantas = Cuenta.CuantasVen(conexiones);
        // The summary is dimmed when no AI can see meetings, and turns green when at least one
        // can.
        var resumen = Marca.Etiqueta(T.CuantasVen(cuantas), "CaptionTextBlockStyle", atenuado: cuantas == 0);
        if (cuantas > 0) resumen.Foreground = new SolidColorBrush(Marca.VerdeHondo);
        c.Add(resumen);

        // Rows follow the fixed Cuenta.Ias list, not the server's list, so every known AI gets a
        // row even when the server has no entry for it.
        foreach (var ia in Cuenta.Ias)
        {
            var estado = Cuenta.Estado(conexiones, ia);
            // Una fila por IA: nombre y estado a la izquierda, el botón a la derecha.
            var fila = new Grid { ColumnSpacing = 8, MinHeight = 44 };
            fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textos.Children.Add(Marca.Etiqueta(T.Conectar(ia), "BodyTextBlockStyle"));
            // Only the YaVeReuniones state is shown in normal weight, and in green.
            var estadoTxt = Marca.Etiqueta(T.EstadoDeIa(estado), "CaptionTextBlockStyle", atenuado: estado != EstadoIa.YaVeReuniones);
            if (estado == EstadoIa.YaVeReuniones) estadoTxt.Foreground = new SolidColorBrush(Marca.VerdeHondo);
            textos.Children.Add(estadoTxt);
            fila.Children.Add(textos);

            // Every state other than SinConectar offers unlinking, so a connection in any
            // intermediate state can still be removed.
            var boton = estado == EstadoIa.SinConectar
                ? Marca.Secundario(T.ConectarBoton, () => _modelo.Conectar(ia))
                : Marca.Secundario(T.Desconectar, () => _ = Desconectar(ia));
            boton.HorizontalAlignment = HorizontalAlignment.Right;
            boton.VerticalAlignment = VerticalAlignment.Center;
            // El nombre accesible lleva también la IA a la que se refiere el botón.
            AutomationProperties.SetName(boton, $"{boton.Content} {T.Conectar(ia)}");
            // Column 1 is sized to the button, and the text column takes the rest of the width.
            Grid.SetColumn(boton, 1);
            fila.Children.Add(boton);
            c.Add(fila);
        }
        if (_errorIas is not null) c.Add(Error(_errorIas));
    }

    private async Task Desconectar(string ia)
    {
        _errorIas = null;
        try { await _modelo.QuitarConexion(ia); }
        catch (ErrorNube ex) { Registro.Escribir($"conexion_quitar: {ex.Tipo} {ex.Codigo}"); _errorIas = T.NoDesconectada; }
        // The connections are re-read after success and after failure alike, so the row reflects
        // the server; MirarIas never clears _errorIas.
        await MirarIas();
    }

    private StackPanel Idiomas()
    {
        var opciones = new (string? codigo, string nombre)[]
        {
            (null, T.IdiomaSistema),
            ("es", "Español"),
            ("en", "English"),
        };
        var s = new StackPanel { Spacing = 8 };
        var lista = new ComboBox { Header = T.IdiomaDeLaApp, MinHeight = 44, MinWidth = 220 };
        foreach (var (_, nombre) in opciones) lista.Items.Add(nombre);
        // The selection is set before SelectionChanged is hooked up, so it is not written back; a
        // stored code missing from the list gives -1 and an empty box.
        lista.SelectedIndex = Array.FindIndex(opciones, o => o.codigo == _modelo.Ajustes.Idioma);
        s.Children.Add(lista);
        s.Children.Add(Marca.Etiqueta(T.IdiomaAyuda, "CaptionTextBlockStyle", atenuado: true));

        // Aviso de que el idioma elegido se aplica al volver a abrir.
        var volver = Fila();
        var volverTxt = Marca.Etiqueta(T.SeAplicaAlVolver, "BodyTextBlockStyle");
        volverTxt.VerticalAlignment = VerticalAlignment.Center;
        var reabrir = Marca.Secundario(T.VolverAAbrir, _volverAAbrir);
        reabrir.HorizontalAlignment = HorizontalAlignment.Left;
        volver.Children.Add(volverTxt);
        volver.Children.Add(reabrir);
        s.Children.Add(volver);

        lista.SelectionChanged += (_, _) =>
        {
            // Guards against an index of -1 when nothing is selected.
            if (lista.SelectedIndex < 0) return;
            // The choice is saved at once but only takes effect after the app is reopened.
            _modelo.Ajustes.Idioma = opciones[lista.SelectedIndex].codigo;
            Repintar();
        };
        void Repintar()
        {
            // The notice shows only while the saved language differs from Idioma.Fijado; choosing
            // that value again hides it.
            volver.Visibility = _modelo.Ajustes.Idioma != Idioma.Fijado
                ? Visibility.Visible : Visibility.Collapsed;
            // Reopening is blocked while recording, and this runs on each Cambio, so the button
            // follows the recording state.
            reabrir.IsEnabled = !_modelo.EstaGrabando;
        }
        // This card is built only once, so it needs its own subscription pair, removed when the
        // window closes.
        _modelo.Cambio += Repintar;
        Closed += (_, _) => _modelo.Cambio -= Repintar;
        Repintar();
        return s;
    }

    /// <summary>
    /// Horizontal row used for button groups and the loading indicator.
    /// </summary>
    private static StackPanel Fila() => new() { Orientation = Orientation.Horizontal, Spacing = 8 };

    /// <summary>
    /// Red body text, used for the error line of every card.
    /// </summary>
    private static TextBlock Error(string texto)
    {
        var t = Marca.Etiqueta(texto, "BodyTextBlockStyle");
        t.Foreground = new SolidColorBrush(Marca.RojoHondo);
        return t;
    }
}
