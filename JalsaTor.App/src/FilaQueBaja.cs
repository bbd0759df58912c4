using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace JalsaTor.App;

/// <summary>
/// Una hilera de elementos que pasan a la línea siguiente antes que apretujarse.
///
/// <para><c>StackPanel</c> no sirve para esto: mide cada hijo con infinito de ancho y no
/// parte una línea que no cabe.</para>
/// </summary>
internal sealed class FilaQueBaja : Panel
{
    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size disponible)
    {
        var (ancho, alto) = Colocar(disponible.Width, medir: true);
        // With infinite width nothing wraps and the width is the widest line; otherwise it is
        // clamped to what is available.
        return new(double.IsInfinity(disponible.Width) ? ancho : Math.Min(ancho, disponible.Width), alto);
    }

    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size final)
    {
        // Arrange repeats the same walk without measuring, relying on the DesiredSize from the
        // last measure pass.
        Colocar(final.Width, medir: false);
        return final;
    }

    private (double, double) Colocar(double limite, bool medir)
    {
        double x = 0, y = 0, alturaLinea = 0, ancho = 0;
        foreach (UIElement hijo in Children)
        {
            if (medir)
            {
                // Height is unbounded so a child is measured at its natural height; width is
                // capped at the panel's.
                hijo.Measure(new(limite, double.PositiveInfinity));
            }

            var tamaño = hijo.DesiredSize;

            // A child wraps only if the line already holds something, so one child wider than the
            // limit gets its own line rather than an empty line above it.
            if (x > 0 && x + tamaño.Width > limite)
            {
                y += alturaLinea + Espacio;
                x = alturaLinea = 0;
            }

            if (!medir)
            {
                hijo.Arrange(new(x, y, tamaño.Width, tamaño.Height));
            }

            x += tamaño.Width + Espacio;
            alturaLinea = Math.Max(alturaLinea, tamaño.Height);
            // The trailing gap added above is subtracted: two children 100 wide with Espacio 8
            // give 208, not 216.
            ancho = Math.Max(ancho, x - Espacio);
        }

        return (ancho, y + alturaLinea);
    }

    /// <summary>Espacio entre dos cualesquiera de los elementos, en horizontal y en vertical.</summary>
    public double Espacio { get; init; } = 8;
}
