using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using JalsaTor.Nucleo;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI.Text;
using WinRT.Interop;

namespace JalsaTor.App;

/// <summary>
/// El acta de una reunión: resumen, acciones que se pueden marcar y decisiones,
/// con las preguntas que la afinan. Desde aquí se copia, se envía, se descarga
/// (acta, transcripción o audio), se cambia cuánto se conserva el audio y se
/// borra la reunión.
/// </summary>
internal sealed class VentanaActa : VentanaMarca
{
  private readonly StackPanel _contenido = new()
  {
    Spacing = Marca.Hueco,
    MaxWidth = 720,
    Padding = new Thickness(32, 8, 32, 24)
  };
  private readonly StackPanel _cuerpo = new() { Spacing = Marca.Hueco };
  private readonly Border _preguntaTarjeta;
  private readonly TextBlock _preguntaCuenta = Marca.Etiqueta("", "CaptionTextBlockStyle", atenuado: true);
  private readonly TextBlock _preguntaTexto = Marca.Etiqueta("", "BodyTextBlockStyle", atenuado: false);
  private readonly TextBox _respuesta = new()
  {
    PlaceholderText = T.RespondeOSalta,
    MinHeight = 44,
    AcceptsReturn = false
  };
  private readonly Button _responder;
  private readonly Button _saltar;
  private readonly ProgressRing _respondiendo = new() { Width = 20, Height = 20, IsActive = false, Visibility = Visibility.Collapsed };
  private readonly SemaphoreSlim _guardando = new(1, 1);
  private ActaLista? _acta;
  private PreguntasActa? _preguntas;
  private readonly TextBlock _mensaje = Marca.Etiqueta("", "CaptionTextBlockStyle", atenuado: true);
  private readonly ScrollViewer _desplazable;
  private readonly Modelo _modelo;
  private readonly StackPanel _audio = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
  private readonly TextBlock _audioTexto = Marca.Etiqueta("", "CaptionTextBlockStyle", atenuado: true);
  /// <summary>
  /// The empty action is intentional: the button opens its flyout, set in the constructor.
  /// </summary>
  private readonly Button _audioCambiar = Marca.Secundario(T.Cambiar, () => { });
  /// <summary>
  /// Maximum 1 matches the fraction reported while the audio downloads.
  /// </summary>
  private readonly ProgressBar _progreso = new() { Maximum = 1, Visibility = Visibility.Collapsed };
  private readonly Button _enviar;
  /// <summary>
  /// Like Change, this button only opens its menu, which is set in the constructor.
  /// </summary>
  private readonly Button _descargar = Marca.Secundario(T.Descargar, () => { });
  private readonly Button _transcripcion;
  private readonly Button _borrar;
  private EstadoAudioServidor? _estadoAudio;
  private bool _ocupado;

  public VentanaActa(Modelo modelo)
    : base(620, 760, 480, 520)
  {
    _modelo = modelo;
    _contenido.HorizontalAlignment = HorizontalAlignment.Stretch;
    _responder = Marca.Secundario(T.Responder, () => _ = ResponderPregunta());
    _saltar = Marca.Secundario(T.Saltar, SaltarPregunta);
    foreach (Button boton in new[] { _responder, _saltar })
      boton.HorizontalAlignment = HorizontalAlignment.Left;
    AutomationProperties.SetName(_respuesta, T.RespondeOSalta);
    AutomationProperties.SetName(_respondiendo, T.Guardando);
    // ACCEPTS_RETURN se queda en falso, así que un Enter suelto responde.
    _respuesta.KeyDown += (_, e) =>
    {
      if (e.Key != VirtualKey.Enter) return;
      // The key is marked handled so the box doesn't process it too.
      e.Handled = true;
      _ = ResponderPregunta();
    };
    _preguntaTexto.IsTextSelectionEnabled = true;
    // El contador se alinea al centro de la misma primera fila.
    _preguntaCuenta.VerticalAlignment = VerticalAlignment.Center;
    var cabecera = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
    cabecera.Children.Add(Marca.Etiqueta(T.PreguntaParaAfinar, "BodyStrongTextBlockStyle", atenuado: false));
    cabecera.Children.Add(_preguntaCuenta); // va al lado del título
    var botones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
    foreach (UIElement elemento in new UIElement[] { _responder, _saltar, _respondiendo })
      botones.Children.Add(elemento);
    _respondiendo.VerticalAlignment = VerticalAlignment.Center;
    var pregunta = new StackPanel { Spacing = 8 };
    foreach (UIElement elemento in new UIElement[] { cabecera, _preguntaTexto, _respuesta, botones })
      pregunta.Children.Add(elemento);
    _preguntaTarjeta = Marca.Tarjeta(pregunta);
    _preguntaTarjeta.Visibility = Visibility.Collapsed; // aparece cuando toca

    _contenido.Children.Add(_cuerpo);
    _contenido.Children.Add(_preguntaTarjeta);
    _desplazable = new ScrollViewer { Content = _contenido };

    Button copiar = Marca.Principal(T.Copiar, () =>
    {
      if (_acta is null) return;
      Copiar(_acta);
      Decir(T.CopiadaDetalle);
    });
    _enviar = Marca.Secundario(T.EnviarCorreo, () => _ = Enviar());
    // Descargar abre un menú con lo que se exporta y sus formatos.
    _descargar.Flyout = MenuDescargas();
    _borrar = Marca.Icono("\uE74D", T.BorrarReunion, () => _ = Borrar());
    _transcripcion = Marca.Secundario(T.Transcripcion, () => _ = VerTranscripcion());
    foreach (Button boton in new[] { copiar, _enviar, _descargar, _transcripcion })
    {
      boton.HorizontalAlignment = HorizontalAlignment.Left;
      boton.Padding = new Thickness(12, 0, 12, 0);
    }
    var inferior = new FilaQueBaja();
    foreach (Button boton in new[] { copiar, _enviar, _descargar, _transcripcion, _borrar })
      inferior.Children.Add(boton);

    _audioCambiar.MinHeight = 32;
    _audioCambiar.HorizontalAlignment = HorizontalAlignment.Left;
    _audioCambiar.Flyout = MenuPlazo();
    AutomationProperties.SetName(_audioCambiar, T.CuantoAudio);
    _audioTexto.VerticalAlignment = VerticalAlignment.Center;
    _audio.Children.Add(_audioTexto);
    _audio.Children.Add(_audioCambiar);
    _audio.Visibility = Visibility.Collapsed; // hasta que llegue el estado del audio
    var pie = new StackPanel
    {
      Spacing = 8,
      Padding = new Thickness(32, 12, 32, 16),
      BorderThickness = new Thickness(0, 1, 0, 0),
      BorderBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["DividerStrokeColorDefaultBrush"]
    };
    pie.Children.Add(_mensaje);
    pie.Children.Add(_progreso);
    pie.Children.Add(_audio);
    pie.Children.Add(inferior);
    _mensaje.Visibility = Visibility.Collapsed;

    Montar(_desplazable, pie);
  }

  /// <summary>
  /// Muestra un acta y, si las trae, sus preguntas para afinarla.
  /// </summary>
  public void Ensenar(ActaLista acta)
  {
    _acta = acta;
    // An empty title falls back to the generic window title.
    Title = acta.Titulo.Length > 0 ? acta.Titulo : T.Acta;
    _mensaje.Visibility = Visibility.Collapsed;
    _progreso.Visibility = Visibility.Collapsed;
    // The previous acta's audio state is forgotten until CargarAudio brings this acta's state.
    _estadoAudio = null;
    _audio.Visibility = Visibility.Collapsed;
    // With no questions, _preguntas is null and PintarPregunta hides the card.
    _preguntas = acta.Preguntas.Count > 0 ? new PreguntasActa(acta.Preguntas) : null;
    // An answer left half-written for the previous acta doesn't carry over.
    _respuesta.Text = "";
    Pintar(acta);
    PintarPregunta();
    _ = CargarAudio(acta);
    // A new acta always opens scrolled to the top.
    _desplazable.ChangeView(null, 0, null, disableAnimation: true);
    Traer();
  }

  private void Pintar(ActaLista a)
  {
    var hijos = _cuerpo.Children;
    hijos.Clear();
    var titulo = Marca.Etiqueta(a.Titulo, "TitleTextBlockStyle", atenuado: false);
    titulo.IsTextSelectionEnabled = true;
    hijos.Add(titulo);
    // "f" is the local long date with short time, in the user's culture.
    var fecha = Marca.Etiqueta(a.Fecha.ToLocalTime().ToString("f"), "CaptionTextBlockStyle", atenuado: true);
    fecha.Margin = new Thickness(0, -4, 0, 8);
    hijos.Add(fecha);
    if (a.Resumen.Length > 0) hijos.Add(Marca.Seccion(T.Resumen, new[] { a.Resumen }));
    if (a.Acciones.Count > 0) hijos.Add(Acciones(a));
    if (a.Decisiones.Count > 0) hijos.Add(Marca.Seccion(T.Decisiones, a.Decisiones));
  }

  private Border Acciones(ActaLista a)
  {
    var caja = new StackPanel { Spacing = 2 };
    caja.Children.Add(Marca.Etiqueta(T.Acciones, "BodyStrongTextBlockStyle", atenuado: false));
    for (int i = 0; i < a.Acciones.Count; i++)
    {
      // The loop variable is copied so that each box's click keeps its own position.
      int indice = i;
      AccionActa accion = a.Acciones[i];
      var texto = Marca.Etiqueta(
        accion.Responsable is { Length: > 0 } r ? $"{accion.Texto} · {r}" : accion.Texto,
        "BodyTextBlockStyle", atenuado: false);
      Tachar(texto, accion.Hecha);
      var casilla = new CheckBox { Content = texto, IsChecked = accion.Hecha, MinHeight = 44 };
      // The accessible name uses the full visible text, including the responsible person.
      AutomationProperties.SetName(casilla, texto.Text);
      casilla.Click += (_, _) =>
      {
        // IsChecked is read after the click, so it already holds the new state.
        bool hecha = casilla.IsChecked == true;
        Tachar(texto, hecha);
        _ = MarcarAccion(indice, hecha);
      };
      caja.Children.Add(casilla);
    }
    return Marca.Tarjeta(caja);
  }

  private static void Tachar(TextBlock t, bool hecha)
  {
    t.TextDecorations = hecha ? TextDecorations.Strikethrough : TextDecorations.None;
    // Hecha se aclara, no se apaga.
    t.Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources[
      hecha ? "TextFillColorSecondaryBrush" : "TextFillColorPrimaryBrush"];
  }

  private async Task MarcarAccion(int indice, bool hecha)
  {
    ActaLista? acta = _acta;
    // The acta may have been replaced while the click was on its way, so an index past the current
    // list is dropped.
    if (acta is null || indice >= acta.Acciones.Count) return;
    // The local copy changes before the save is queued, so a quick series of ticks is never lost.
    // Each queued save re-reads _acta inside the lock, so it sends whatever is newest at that
    // moment.
    _acta = acta.ConAccion(indice, hecha);
    // De uno en uno: cada vuelta manda la tabla entera y gana el último en llegar.
    await _guardando.WaitAsync();
    try
    {
      ActaLista? actual = _acta;
      // If another meeting was opened in the meantime, a save queued for the old one sends
      // nothing, so its ticks never land on the new one.
      if (actual is not null && actual.Id == acta.Id)
        await _modelo.Nube.GuardarActa(actual);
    }
    catch (ErrorNube e)
    {
      Registro.Escribir($"acta_guardar: {e.Tipo} {e.Codigo}");
      Decir(T.CambioNoGuardado);
    }
    finally { _guardando.Release(); }
  }

  // ===== la pregunta que perfila el acta =====

  private void PintarPregunta()
  {
    PreguntasActa? p = _preguntas;
    if (p is null || p.Terminadas)
    {
      _preguntaTarjeta.Visibility = Visibility.Collapsed;
      return;
    }
    _preguntaTarjeta.Visibility = Visibility.Visible;
    // Actual counts from zero. The first of three questions shows as 1 of 3.
    _preguntaCuenta.Text = T.DeTotal(p.Actual + 1, p.Total);
    _preguntaTexto.Text = p.Pregunta;
    _responder.IsEnabled = !p.Enviando;
    _saltar.IsEnabled = !p.Enviando;
    _respondiendo.IsActive = p.Enviando;
    _respondiendo.Visibility = p.Enviando ? Visibility.Visible : Visibility.Collapsed;
  }

  private void SaltarPregunta()
  {
    PreguntasActa? p = _preguntas;
    // Enter con la casilla vacía también pasa por aquí: con un envío en curso no
    // cuenta el salto.
    if (p is null || p.Enviando) return;
    p.Saltar();
    _respuesta.Text = "";
    PintarPregunta();
  }

  private async Task ResponderPregunta()
  {
    PreguntasActa? p = _preguntas;
    // A second Enter or click during a send is ignored, as are answers when no acta is shown.
    if (p is null || p.Enviando || _acta is not { } a) return;
    string respuesta = _respuesta.Text;
    // Nada escrito es un salto, no una respuesta vacía.
    if (respuesta.Trim().Length == 0) { SaltarPregunta(); return; }
    // La casilla se vacía ya, sin esperar al servidor.
    _respuesta.Text = "";
    Guid id = Guid.Parse(a.Id);
    Task<ActaLista?> envio = p.Responder(respuesta,
      (indice, texto) => _modelo.Nube.Responder(id, indice, texto));
    // This paints again before waiting, so the buttons and ring show the send in progress.
    PintarPregunta();
    ActaLista? actualizada = await envio;
    // Ensenar replaces _preguntas for each acta. A different reference means this answer belongs
    // to an acta no longer shown, so the result is dropped without painting.
    if (!ReferenceEquals(_preguntas, p)) return; // otra reunión, ya no es esta vista
    if (actualizada is not null)
    {
      // Lo marcado mientras tanto gana: la casilla manda sobre lo que trae el servidor.
      ActaLista? visible = _acta;
      // Ticks are copied by position only when both lists have the same length. If the server
      // changed the number of actions, its own ticks are kept.
      if (visible is not null && visible.Acciones.Count == actualizada.Acciones.Count)
        for (int i = 0; i < actualizada.Acciones.Count; i++)
          actualizada.Acciones[i].Hecha = visible.Acciones[i].Hecha;
      _acta = actualizada;
      Pintar(actualizada);
    }
    else if (p.NoGuardada is { } perdida)
    {
      // La respuesta no se guardó: vuelve a la casilla.
      _respuesta.Text = perdida;
      Decir(T.RespuestaNoGuardada);
    }
    PintarPregunta();
  }

  /// <summary>
  /// This is public and static, so it can copy an acta without an open window.
  /// </summary>
  public static void Copiar(ActaLista acta)
  {
    var paquete = new DataPackage();
    paquete.SetText(acta.Markdown);
    Clipboard.SetContent(paquete);
  }

  /// <summary>
  /// Un submenú por lo que se exporta (acta, transcripción) con sus formatos, y el
  /// audio aparte.
  /// </summary>
  private MenuFlyout MenuDescargas()
  {
    var menu = new MenuFlyout();
    foreach ((string titulo, QueExportar que) in new[]
    {
      (T.DescargarActa, QueExportar.Acta),
      (T.DescargarTranscripcion, QueExportar.Transcripcion)
    })
    {
      var submenu = new MenuFlyoutSubItem { Text = titulo };
      foreach (FormatoExportar formato in Exportacion.Formatos(que))
      {
        var elemento = new MenuFlyoutItem { Text = T.Formato(formato) };
        elemento.Click += (_, _) => _ = Descargar(que, formato);
        submenu.Items.Add(elemento);
      }
      menu.Items.Add(submenu);
    }
    var audio = new MenuFlyoutItem { Text = T.DescargarAudio };
    audio.Click += (_, _) => _ = DescargarAudio();
    menu.Items.Add(audio);
    return menu;
  }

  private MenuFlyout MenuPlazo()
  {
    var menu = new MenuFlyout();
    foreach (PlazoAudio plazo in new[] { PlazoAudio.UnDia, PlazoAudio.Siete, PlazoAudio.Treinta })
    {
      var elemento = new MenuFlyoutItem { Text = T.Plazo(plazo) };
      elemento.Click += (_, _) => _ = Conservar(plazo);
      menu.Items.Add(elemento);
    }
    return menu;
  }

  private void Ocupar(bool si)
  {
    _ocupado = si;
    // Copy and Transcript stay enabled. They only read what is already loaded.
    foreach (Button boton in new[] { _enviar, _descargar, _borrar, _audioCambiar })
      boton.IsEnabled = !si;
  }

  /// <summary>Abre el aviso de envío desde fuera de la ventana.</summary>
  public void EnviarAhora() => _ = Enviar();

  private async Task Enviar()
  {
    if (_acta is not { } a || _ocupado) return;
    // Send, download and delete are blocked while the send dialog is open.
    Ocupar(true);
    try
    {
      // Si se descarta el aviso no se dice nada.
      if (await DialogoEnvio.Mostrar(Content.XamlRoot, _modelo, a) is { } enviados)
        Decir(T.EnviadaA(enviados));
    }
    finally { Ocupar(false); }
  }

  /// <summary>
  /// El acta en Markdown sale del Markdown ya guardado; la transcripción en texto,
  /// de la transcripción del servidor; lo demás, del export del servidor. Una
  /// transcripción todavía vacía se avisa, no se guarda.
  /// </summary>
  private async Task Descargar(QueExportar que, FormatoExportar formato)
  {
    if (_acta is not { } acta || _ocupado) return;
    // This is the fallback name, without an extension, used when the server's file name isn't
    // usable.
    string porDefecto = Path.GetFileNameWithoutExtension(acta.NombreArchivo("md"));
    Func<string, string> luego = que == QueExportar.Acta ? T.Guardada : T.TranscripcionGuardada;
    // The Markdown acta is already in memory, so it skips the busy state and goes straight to the
    // save dialog.
    if (que == QueExportar.Acta && formato == FormatoExportar.Md)
    { await Guardar(acta.NombreArchivo("md"), T.TipoFichero(formato), ".md",
        System.Text.Encoding.UTF8.GetBytes(acta.Markdown), luego); return; }
    Ocupar(true);
    try
    {
      byte[] datos;
      string nombre;
      if (que == QueExportar.Transcripcion && formato == FormatoExportar.Txt)
      {
        string? transcripcion = await _modelo.Nube.Transcripcion(Guid.Parse(acta.Id));
        // A transcript that isn't there yet is announced, not saved. The finally block still frees
        // the buttons.
        if (transcripcion is null) { Decir(T.SinTranscripcion); return; }
        datos = System.Text.Encoding.UTF8.GetBytes(TranscripcionLimpia.Texto(acta.Titulo, acta.Fecha.ToLocalTime().ToString("f"), null, transcripcion));
        nombre = acta.NombreArchivo("txt");
      }
      else
      {
        Decir(T.PreparandoFichero);
        FicheroExportado fichero = await _modelo.Nube.Exportar(Guid.Parse(acta.Id), que, formato);
        nombre = Exportacion.NombreSeguro(fichero.Nombre, formato, porDefecto);
        datos = fichero.Datos;
        // This hides "preparing" before the save dialog opens, so it doesn't stay on screen during
        // the choice.
        _mensaje.Visibility = Visibility.Collapsed;
      }
      // The buttons stay disabled while the save dialog is open, because the busy state is only
      // cleared in finally.
      await Guardar(nombre, T.TipoFichero(formato), Exportacion.Extension(formato), datos, luego);
    }
    catch (ErrorNube e)
    {
      Registro.Escribir($"descargar {Exportacion.Clave(que)} {Exportacion.Clave(formato)}: {e.Tipo} {e.Codigo}");
      Decir(T.ErrorExportar(e));
    }
    finally { Ocupar(false); }
  }

  /// <summary>
  /// La transcripción se pide al abrir la hoja.
  /// </summary>
  private async Task VerTranscripcion()
  {
    if (_acta is not { } acta) return;
    await HojaTranscripcion.Mostrar(Content.XamlRoot, acta.Titulo,
      () => _modelo.Nube.Transcripcion(Guid.Parse(acta.Id)));
  }

  private async Task DescargarAudio()
  {
    if (_acta is not { } acta || _ocupado) return;
    // The picker opens before the window is marked busy. If it is cancelled, nothing changes.
    string? destino = await Elegir(acta.NombreArchivo("m4a"), "Audio", ".m4a");
    if (destino is null) return;
    Ocupar(true);
    _progreso.Value = 0;
    _progreso.Visibility = Visibility.Visible;
    Decir(T.PreparandoAudio(0));
    // Progress<double> devuelve en el capturing context — el hilo de la UI —,
    // así que el handler toca la barra directo.
    var avance = new Progress<double>(f =>
    {
      _progreso.Value = f;
      // f runs from 0 to 1. For example, 0.42 shows as 42 and fills the bar, whose Maximum is 1.
      Decir(T.PreparandoAudio((int)(f * 100)));
    });
    // La red y el decodificador son bloqueantes; fuera del hilo de la UI.
    try
    {
      await Task.Run(() => _modelo.Nube.DescargarAudio(
        Guid.Parse(acta.Id), destino,
        new Captura.DecodificadorAac(), new Captura.CodificadorM4a(), avance));
      // This reports the name of the folder that holds the file. If there is none, it reports the
      // full path.
      Decir(T.AudioGuardado(Path.GetFileName(Path.GetDirectoryName(destino)) ?? destino));
    }
    catch (ErrorNube e) when (e.Tipo == TipoError.Estado)
    {
      Decir(T.AudioBorrado);
      // The audio state is read again, so the row shows it as deleted and hides Change.
      _ = CargarAudio(acta); // el audio ya no está: se vuelve a leer su estado
    }
    catch (Exception e) when (e is ErrorNube or IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
    {
      Registro.Escribir($"descargar audio: {e.GetType().Name} {(e as ErrorNube)?.Codigo}");
      Decir(T.NoAudio);
    }
    finally
    {
      _progreso.Visibility = Visibility.Collapsed;
      Ocupar(false);
    }
  }

  // El estado del audio: si sigue y hasta cuándo. Se lee aparte porque el acta no
  // lo trae.
  private async Task CargarAudio(ActaLista acta)
  {
    try
    {
      EstadoAudioServidor estado = await _modelo.Nube.EstadoAudio(Guid.Parse(acta.Id));
      // The audio state arrives late. If another acta was shown while waiting, the result is
      // discarded so it doesn't overwrite the new acta's line.
      if (_acta?.Id != acta.Id) return; // otra acta o actualizada mientras esperábamos
      _estadoAudio = estado;
      _audioTexto.Text = estado.Borrado
        ? T.AudioBorrado
        : estado.Caduca is { } hasta ? T.AudioHasta(hasta.ToLocalTime().ToString("g")) : "";
      // The audio row stays hidden when there is neither a deletion nor an expiry date to show.
      _audio.Visibility = _audioTexto.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
      // Borrado el audio, no hay plazo que cambiar.
      _audioCambiar.Visibility = estado.Borrado ? Visibility.Collapsed : Visibility.Visible;
    }
    catch (ErrorNube e)
    {
      Registro.Escribir($"estado del audio: {e.Tipo} {e.Codigo}");
      // Se queda sin el estado del audio; descargar sigue disponible.
    }
  }

  private async Task Conservar(PlazoAudio plazo)
  {
    if (_acta is not { } acta || _ocupado) return;
    Ocupar(true);
    try
    {
      await _modelo.Nube.ConservarAudio(Guid.Parse(acta.Id), plazo);
      await CargarAudio(acta);
    }
    catch (ErrorNube e)
    {
      Registro.Escribir($"conservar audio: {e.Tipo} {e.Codigo}");
      Decir(T.NoCambioAudio);
    }
    finally { Ocupar(false); }
  }

  private async Task Borrar()
  {
    if (_acta is not { } acta || _ocupado) return;
    // Close is the default, so a stray Enter cancels the deletion.
    ContentDialog dialogo = new()
    {
      XamlRoot = Content.XamlRoot,
      Title = T.BorrarTitulo,
      Content = Marca.Etiqueta(T.BorrarDetalle, "BodyTextBlockStyle"),
      PrimaryButtonText = T.Borrar,
      CloseButtonText = T.Cancelar,
      DefaultButton = ContentDialogButton.Close
    };
    // The window is busy while the dialog is open, so no send, download or second deletion starts
    // meanwhile.
    Ocupar(true);
    try
    {
      if (await dialogo.ShowAsync() != ContentDialogResult.Primary) return;
      await _modelo.BorrarReunion(Guid.Parse(acta.Id));
      // The window only closes after the server confirms the deletion. On error it stays open with
      // the message.
      Close();
    }
    catch (ErrorNube e)
    {
      Registro.Escribir($"borrar reunión: {e.Tipo} {e.Codigo}");
      Decir(T.NoBorrada);
    }
    finally
    {
      // Con o sin borrado, las acciones vuelven.
      Ocupar(false);
    }
  }

  private async Task<string?> Elegir(string nombre, string tipo, string extension)
  {
    var selector = new FileSavePicker
    {
      SuggestedFileName = nombre,
      SuggestedStartLocation = PickerLocationId.DocumentsLibrary
    };
    // One file type is offered, so the chosen name carries that extension.
    selector.FileTypeChoices.Add(tipo, new List<string> { extension });
    InitializeWithWindow.Initialize(selector, WindowNative.GetWindowHandle(this));
    // The path is null when the user cancels the selector.
    try { return (await selector.PickSaveFileAsync())?.Path; }
    catch (System.Runtime.InteropServices.COMException e)
    {
      Registro.Escribir("selector de guardado: " + e.GetType().Name);
      return null;
    }
  }

  private async Task Guardar(string nombre, string tipo, string extension, byte[] contenido, Func<string, string> luego)
  {
    string? ruta = await Elegir(nombre, tipo, extension);
    if (ruta is null) return;
    try
    {
      await System.IO.File.WriteAllBytesAsync(ruta, contenido);
      // This reports the folder that received the file, in the same way as the audio download.
      Decir(luego(Path.GetFileName(Path.GetDirectoryName(ruta)) ?? ruta));
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      Registro.Escribir("guardar: " + e.GetType().Name);
      Decir(T.NoGuardada);
    }
  }

  /// <summary>
  /// Each new message replaces the previous one. Only one line of status is shown.
  /// </summary>
  private void Decir(string texto)
  {
    _mensaje.Text = texto;
    _mensaje.Visibility = Visibility.Visible;
  }
}
