using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace JalsaTor.App;

/// <summary>
/// La paleta y las primitivas de interfaz "Polar Ave", espejo nativo del design system de
/// la web (verde de calle, tarjetas de esquinas redondeadas, tipografía neutral,
/// misma jerarquía de un acento por pantalla). Las pantallas arman todo desde aquí, de modo que
/// nada hardcodea un color ni una forma suelta.
/// </summary>
internal static class Marca
{
    public const double Margen = 20;
    public const double Hueco = 12;

    public static readonly Color Verde = Hex(0x61A649);
    public static readonly Color VerdeHondo = Hex(0x399242);
    public static readonly Color VerdeClaro = Hex(0x6CAC4B);
    public static readonly Color Rojo = Hex(0xF54143);
    public static readonly Color RojoHondo = Hex(0xD42429);
    public static readonly Color Texto = Hex(0x1D1D1F);

    /// <summary>
    /// Packs 0xRRGGBB into an opaque colour; each byte cast keeps only the low 8 bits, so 0x61A649
    /// gives R=0x61, G=0xA6, B=0x49, and alpha is always 255.
    /// </summary>
    private static Color Hex(uint rgb) =>
        ColorHelper.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>Botón primario de color completo, a todo el ancho: la acción de cada pantalla.</summary>
    public static Button Principal(string texto, Action alPulsar, bool peligro = false)
    {
        var pulsado = peligro ? RojoHondo : VerdeHondo;
        // In danger mode the hover colour is the same as the pressed colour; only the resting
        // state uses the lighter red.
        var alPasar = peligro ? RojoHondo : VerdeClaro;

        var boton = new Button
        {
            Content = texto,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 44,
            CornerRadius = new CornerRadius(8),
            FontWeight = FontWeights.SemiBold,
        };
        // One foreground is used for all three states so the text never changes colour on hover or
        // press: white on red, dark text on green.
        var primerPlano = peligro ? Microsoft.UI.Colors.White : Texto;
        foreach (var (clave, color) in new[]
        {
            ("ButtonBackground", peligro ? Rojo : Verde),
            ("ButtonBackgroundPointerOver", alPasar),
            ("ButtonBackgroundPressed", pulsado),
            ("ButtonForeground", primerPlano),
            ("ButtonForegroundPointerOver", primerPlano),
            ("ButtonForegroundPressed", primerPlano),
            ("ButtonBorderBrush", peligro ? Rojo : Verde),
            ("ButtonBorderBrushPointerOver", alPasar),
            ("ButtonBorderBrushPressed", pulsado),
        })
        {
            // These keys override the default Button template's theme resources on this button
            // only, so hover and pressed states use the palette. A misspelled key is silently
            // ignored and that state falls back to the system colour.
            boton.Resources[clave] = new SolidColorBrush(color);
        }
        // The callback is called on every click with no arguments; a null alPulsar fails at click
        // time, not here.
        boton.Click += (_, _) => alPulsar();
        return boton;
    }

    public static Button Secundario(string texto, Action alPulsar)
    {
        var boton = new Button
        {
            Content = texto,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 44,
            CornerRadius = new CornerRadius(8),
        };
        boton.Click += (_, _) => alPulsar();
        return boton;
    }

    /// <summary>
    /// Acción de cabecera sencilla (Atrás, Ayuda). Lleva glifo y nombre accesible a la vista,
    /// sin depender de que la cabecera lo entregue.
    /// </summary>
    public static Button Icono(string glifo, string nombre, Action alPulsar)
    {
        var boton = new Button
        {
            Content = new FontIcon { Glyph = glifo, FontFamily = new FontFamily("Segoe Fluent Icons") },
            MinWidth = 44,
            MinHeight = 44,
            CornerRadius = new CornerRadius(8),
        };
        // The content is only a glyph, so the same name goes to screen readers and the tooltip;
        // without it the button has no readable label.
        AutomationProperties.SetName(boton, nombre);
        ToolTipService.SetToolTip(boton, nombre);
        boton.Click += (_, _) => alPulsar();
        return boton;
    }

    public static TextBlock Etiqueta(string texto, string estilo = "BodyTextBlockStyle",
        bool atenuado = false)
    {
        var etiqueta = new TextBlock
        {
            Text = texto,
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)Application.Current.Resources[estilo],
        };
        if (atenuado)
        {
            etiqueta.Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];
        }
        return etiqueta;
    }

    /// <summary>
    /// Una sección del resumen bajo el mismo encabezado (el dispositivo, o el sistema operativo):
    /// la etiqueta en negrita y las líneas debajo, seleccionables para copiarlas enteras. Con un
    /// único dato en la sección la viñeta sobra, de modo que solo encabeza la etiqueta.
    /// </summary>
    public static Border Seccion(string titulo, IReadOnlyList<string> lineas)
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(Etiqueta(titulo, "BodyStrongTextBlockStyle"));
        foreach (var linea in lineas)
        {
            // A bullet is added only when the section has two or more lines; with one line the
            // text stands alone, and with none the card shows only the title.
            var texto = Etiqueta(lineas.Count > 1 ? $"• {linea}" : linea);
            texto.IsTextSelectionEnabled = true;
            panel.Children.Add(texto);
        }
        return Tarjeta(panel);
    }

    /// <summary>
    /// Caja de esquinas redondeadas con borde neutral: el contenedor de todo lo que informa
    /// o recoge un dato.
    /// </summary>
    public static Border Tarjeta(UIElement contenido) => new()
    {
        Child = contenido,
        Padding = new Thickness(16),
        CornerRadius = new CornerRadius(8),
        BorderThickness = new Thickness(1),
        Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
        BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
    };
}
