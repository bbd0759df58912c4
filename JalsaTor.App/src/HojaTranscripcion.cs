/*
 * Shows a read-only dialog with a meeting's transcript, loaded through the leer callback while the
 * dialog is already open. Cargar swaps the grid's single child between a progress ring, the
 * selectable lines, a message, or an error with a retry button. The captured lineas list is shared
 * with the copy button, which acts only once lines have loaded. The secondary button's empty text
 * hides it until a load succeeds. The first load starts before ShowAsync and is awaited after the
 * dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using JalsaTor.Nucleo;
using Windows.ApplicationModel.DataTransfer;

namespace JalsaTor.App;

/// <summary>
/// La transcripción cruda de una reunión, para leerla y copiarla.
/// </summary>
internal static class HojaTranscripcion
{
    public static async Task Mostrar(XamlRoot raiz, string titulo, Func<Task<string?>> leer)
    {
        // Dentro de la ventana, no del tamaño de la que está viendo.
        const double anchoMaximo = 500, altoMaximo = 480;
        // Fits the content inside the window with margins. A 560×600 root gives 464×400, while a
        // 1200×900 root is capped at 500×480.
        var contenido = new Grid
        {
            Width = Math.Min(anchoMaximo, raiz.Size.Width - 96),
            Height = Math.Min(altoMaximo, raiz.Size.Height - 200),
        };

        var dialogo = new ContentDialog
        {
            XamlRoot = raiz, Content = contenido,
            CloseButtonText = T.Cerrar, DefaultButton = ContentDialogButton.Close,
            Title = Cabecera(titulo),
        };

        // Heading over the meeting name, which is trimmed to one line so long names do not widen
        // the dialog.
        static StackPanel Cabecera(string titulo)
        {
            var panel = new StackPanel { Spacing = 2 };
            panel.Children.Add(Marca.Etiqueta(T.Transcripcion, "SubtitleTextBlockStyle", false));
            var subtitulo = Marca.Etiqueta(titulo, "CaptionTextBlockStyle", atenuado: true);
            subtitulo.TextTrimming = TextTrimming.CharacterEllipsis;
            subtitulo.TextWrapping = TextWrapping.NoWrap;
            panel.Children.Add(subtitulo);
            return panel;
        }

        static TextBlock Mensaje(string texto)
        {
            var etiqueta = Marca.Etiqueta(texto, "BodyTextBlockStyle", true);
            etiqueta.VerticalAlignment = VerticalAlignment.Top;
            return etiqueta;
        }

        // The grid always holds exactly one child, so each state replaces the previous one.
        static void Poner(Grid grid, UIElement elemento)
        {
            grid.Children.Clear();
            grid.Children.Add(elemento);
        }

        List<string>? lineas = null;

        async Task Cargar()
        {
            // Resets so a retry starts with no lines and with the copy button hidden by its empty
            // text.
            lineas = null;
            dialogo.SecondaryButtonText = "";
            var anillo = new ProgressRing { IsActive = true, Width = 32, Height = 32 };
            // El anillo no trae nombre propio: se lo ponemos, que para un
            // lector de pantalla un control sin nombre no dice nada.
            AutomationProperties.SetName(anillo, T.Cargando);
            Poner(contenido, anillo);

            try
            {
                // A null result from Transcripcion.Lineas means there is no transcript to show.
                lineas = Transcripcion.Lineas(await leer());
                if (lineas == null)
                {
                    Poner(contenido, Mensaje(T.SinTranscripcion));
                    return;
                }

                var texto = new StackPanel { Spacing = 8 };
                foreach (var linea in lineas)
                {
                    var etiqueta = Marca.Etiqueta(linea, "BodyTextBlockStyle", atenuado: false);
                    etiqueta.IsTextSelectionEnabled = true;
                    texto.Children.Add(etiqueta);
                }

                // The ScrollViewer scrolls inside the grid's fixed height.
                Poner(contenido, new ScrollViewer { Content = texto, VerticalAlignment = VerticalAlignment.Stretch });

                dialogo.SecondaryButtonText = T.CopiarTexto;
            }
            catch (ErrorNube fallo) when (fallo.Tipo == TipoError.Caducada)
            {
                // An expired transcript gets a message with no retry button.
                Poner(contenido, Mensaje(T.TranscripcionCaducada));
            }
            catch (ErrorNube fallo)
            {
                Registro.Escribir($"ver transcripción: {fallo.Tipo} {fallo.Codigo}");
                // "Reintentar" antes que salir: el mismo botón vuelve a cargar, en vez
                // de cerrar el diálogo y volver a abrirlo.
                var reintentar = Marca.Secundario(T.Reintentar, () => _ = Cargar());
                reintentar.HorizontalAlignment = HorizontalAlignment.Left;
                Poner(contenido, new StackPanel
                {
                    Spacing = 10,
                    VerticalAlignment = VerticalAlignment.Top,
                    Children =
                    {
                        Mensaje(T.NoTraerTranscripcion),
                        reintentar,
                    },
                });
            }
        }

        var carga = Cargar();
        dialogo.SecondaryButtonClick += (_, e) =>
        {
            // Cancelling keeps the dialog open after copying, and before lines exist the click
            // does nothing.
            e.Cancel = true;
            if (lineas == null)
            {
                return;
            }

            var datos = new DataPackage();
            datos.SetText(string.Join("\n", lineas));
            Clipboard.SetContent(datos);
            // The label change confirms the copy, and the next Cargar clears it.
            dialogo.SecondaryButtonText = T.Copiada;
        };

        await dialogo.ShowAsync();
        // Only after the dialog closes is the first load awaited, so any non-ErrorNube exception
        // from it reaches the caller here.
        await carga;
    }
}
