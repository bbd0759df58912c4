/*
 * Builds and shows a modal dialog that sends a meeting record through the cloud. The user picks
 * recipients with a checkbox for the account's own address and a box for other addresses, adds a
 * note and ticks one checkbox per attachment kind. The primary button handler checks the addresses
 * locally first, then locks every input and awaits modelo.Nube.EnviarActa while holding a
 * deferral. The local flag pendiente is shared with the Closing handler and keeps the dialog open
 * while a send is under way. Mostrar returns the send count reported by the cloud, or null if the
 * dialog closes without a successful send.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using JalsaTor.Nucleo;
using Windows.Foundation;

namespace JalsaTor.App;

/// <summary>
/// La hoja que comparte un acta yendo por la nube: a quién se manda, con qué
/// nota y con qué documentos adjuntos.
/// </summary>
internal static class DialogoEnvio
{
    /// <summary>
    /// Pregunta y, si da, manda. El resultado son los envíos que se han hecho;
    /// <c>null</c> si se ha cerrado sin mandarla.
    /// </summary>
    public static async Task<int?> Mostrar(XamlRoot raiz, Modelo modelo, ActaLista acta)
    {
        // IsChecked is a nullable bool, so every later check compares it with true explicitly.
        var paraMi = new CheckBox { Content = T.ParaMi(modelo.CorreoCuenta), IsChecked = true, MinHeight = 44 };

        var otras = new TextBox
        {
            Header = T.OtrasDirecciones,
            PlaceholderText = T.OtrasDireccionesEjemplo,
            MinHeight = 44,
            InputScope = Alcance(InputScopeNameValue.EmailSmtpAddress),
        };
        var pista = Marca.Etiqueta(T.OtrasDireccionesAyuda, "CaptionTextBlockStyle", true);

        var nota = new TextBox
        {
            Header = T.Nota, PlaceholderText = T.NotaEjemplo,
            MinHeight = 88, MaxHeight = 160, MaxLength = EnvioActa.MaximaNota, AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
        };

        // Pairs each attachment kind with its own checkbox, and only the kind equal to
        // Exportacion.PorDefecto starts ticked. Keeping the pair lets the ticked boxes map back to
        // their kinds when the send is built.
        var casillas = Exportacion.AdjuntosCorreo.Select(a =>
            (a, casilla: new CheckBox
            {
                Content = T.Adjunto(a),
                IsChecked = a == Exportacion.PorDefecto,
                MinHeight = 44,
            })).ToList();

        var adjuntos = new StackPanel { Spacing = 0 };
        adjuntos.Children.Add(Marca.Etiqueta(T.Adjuntos, "BodyStrongTextBlockStyle", false));
        foreach (var (_, casilla) in casillas)
        {
            adjuntos.Children.Add(casilla);
        }

        // Starts hidden, Fallo opens it with a message, and each new attempt closes it first.
        var fallo = new InfoBar { Severity = InfoBarSeverity.Error, IsOpen = false, IsClosable = false };
        var cargando = new ProgressBar { IsIndeterminate = true, Visibility = Visibility.Collapsed };

        var contenido = new StackPanel
        {
            Spacing = Marca.Hueco, MinWidth = 380,
            Children = { paraMi, otras, pista, nota, adjuntos, cargando, fallo },
        };

        // pendiente is true only while the cloud call runs, and resultado stays null unless a send
        // completes.
        var pendiente = false;
        int? resultado = null;
        var dialogo = new ContentDialog
        {
            XamlRoot = raiz, Title = T.EnviarTitulo, Content = contenido,
            PrimaryButtonText = T.Enviar, CloseButtonText = T.Cancelar,
            DefaultButton = ContentDialogButton.Primary,
        };

        // Ambos botones cierran el diálogo, así que sin esto se mata el envío.
        dialogo.Closing += (_, e) =>
        {
            if (pendiente)
            {
                e.Cancel = true;
            }
        };

        dialogo.PrimaryButtonClick += async (_, e) =>
        {
            // A second click during a send is ignored and the dialog stays open.
            if (pendiente)
            {
                e.Cancel = true;
                return;
            }

            // The deferral makes the dialog wait for this async handler. Setting Cancel first
            // keeps the dialog open on every validation failure or cloud error, and only a
            // successful send clears it.
            var aplazo = e.GetDeferral();
            e.Cancel = true;
            try
            {
                fallo.IsOpen = false;

                // Las direcciones se comprueban antes de tocar la nube: un
                // destinatario mal hecho se cae con su nombre, no a mitad de mandar.
                var leidas = EnvioActa.Leer(otras.Text);
                if (!leidas.Ok)
                {
                    // Only the first bad address is named.
                    Fallo(fallo, T.DireccionMal(leidas.Malas[0]));
                    return;
                }

                if (leidas.Validas.Count > EnvioActa.MaximoPara)
                {
                    Fallo(fallo, T.DemasiadasDirecciones);
                    return;
                }

                // With "for me" unticked and no valid other addresses, there would be nobody to
                // send to.
                if (paraMi.IsChecked != true && leidas.Validas.Count == 0)
                {
                    Fallo(fallo, T.SinDestino);
                    return;
                }

                pendiente = true;
                cargando.Visibility = Visibility.Visible;

                // Locks the inputs so the values being sent cannot change during the call.
                foreach (var candado in new Control[] { paraMi, otras, nota })
                {
                    candado.IsEnabled = false;
                }

                foreach (var (_, casilla) in casillas)
                {
                    casilla.IsEnabled = false;
                }

                dialogo.IsPrimaryButtonEnabled = false;
                dialogo.IsSecondaryButtonEnabled = false;
                dialogo.PrimaryButtonText = T.Enviando;

                try
                {
                    // Only the kinds whose box is ticked are sent as attachments, and that list
                    // can be empty.
                    var enviado = await modelo.Nube.EnviarActa(
                        Guid.Parse(acta.Id), paraMi.IsChecked == true, leidas.Validas, EnvioActa.LimpiarNota(nota.Text), modelo.CorreoCuenta,
                        adjuntos: casillas.Where(x => x.casilla.IsChecked == true).Select(x => x.a).ToList());
                    resultado = enviado.Enviados;
                    pendiente = false;
                    // pendiente is already false, so Closing no longer blocks, and the dialog
                    // closes once the deferral completes.
                    e.Cancel = false;
                }
                catch (ErrorNube error)
                {
                    // Only the error type and code go to the log, not the recipients or the note.
                    Registro.Escribir($"enviar acta: {error.Tipo} {error.Codigo}");
                    Fallo(fallo, T.ErrorEnvio(error));
                }
                finally
                {
                    // Also runs after a success, and after a failure it restores the controls so
                    // the user can correct the input and retry.
                    pendiente = false;
                    cargando.Visibility = Visibility.Collapsed;
                    foreach (var candado in new Control[] { paraMi, otras, nota })
                    {
                        candado.IsEnabled = true;
                    }

                    foreach (var (_, casilla) in casillas)
                    {
                        casilla.IsEnabled = true;
                    }

                    dialogo.IsPrimaryButtonEnabled = true;
                    dialogo.PrimaryButtonText = T.Enviar;
                }
            }
            finally
            {
                // Completes in every path, including the early returns, so the dialog never waits
                // on this handler for ever.
                aplazo.Complete();
            }
        };

        await dialogo.ShowAsync();
        return resultado;
    }

    private static void Fallo(InfoBar barra, string texto)
    {
        barra.Message = texto;
        barra.IsOpen = true;
    }

    /// <summary>
    /// Builds an input scope with a single name, which is used above to request an email-address
    /// keyboard.
    /// </summary>
    private static InputScope Alcance(InputScopeNameValue tipo)
        => new() { Names = { new InputScopeName(tipo) } };
}
