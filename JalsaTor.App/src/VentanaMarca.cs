using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;

namespace JalsaTor.App;

/// <summary>
/// La base de las ventanas de JalsaTor: su tamaño y su mínimo, el fondo Mica, el cuerpo que se
/// desplaza con el pie fijo debajo, y el foco que no se pierde al repintar una zona.
/// </summary>
internal abstract partial class VentanaMarca : Window
{
    /// <remarks>Las medidas van en píxeles de 96 ppp y se escalan a los de la pantalla.</remarks>
    protected VentanaMarca(double ancho, double alto, double minimoAncho, double minimoAlto)
    {
        SystemBackdrop = new MicaBackdrop();
        var escala = GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96.0;
        AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(ancho * escala), (int)(alto * escala)));
        if (AppWindow.Presenter is OverlappedPresenter marco)
        {
            marco.PreferredMinimumWidth = (int)(minimoAncho * escala);
            marco.PreferredMinimumHeight = (int)(minimoAlto * escala);
        }
    }

    /// <summary>El cuerpo ocupa lo que haya; el pie, si lo hay, queda fijo abajo.</summary>
    protected void Montar(UIElement cuerpo, UIElement? pie = null)
    {
        var rejilla = new Grid();
        rejilla.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        rejilla.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        rejilla.Children.Add(cuerpo);
        if (pie is FrameworkElement abajo)
        {
            Grid.SetRow(abajo, 1);
            rejilla.Children.Add(abajo);
        }
        Content = rejilla;
    }

    /// <summary>A la vista y delante, aunque estuviera minimizada.</summary>
    public void Traer()
    {
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } marco) marco.Restore();
        AppWindow.Show();
        Activate();
    }

    /// <summary>
    /// Mientras dura, la zona puede vaciarse y rehacerse: si el foco estaba dentro, al acabar
    /// vuelve dentro, a <see cref="Foco.En"/> o a lo que quede en el mismo sitio.
    /// </summary>
    protected static Foco MantenerFoco(Panel zona) => new(zona);

    protected sealed class Foco : IDisposable
    {
        private readonly Panel _zona;
        private readonly int _posicion = -1;

        public Foco(Panel zona)
        {
            _zona = zona;
            if (zona.XamlRoot is null || FocusManager.GetFocusedElement(zona.XamlRoot) is not DependencyObject hijo) return;
            for (var padre = VisualTreeHelper.GetParent(hijo); padre is not null; hijo = padre, padre = VisualTreeHelper.GetParent(padre))
                if (padre == zona && hijo is UIElement elemento) { _posicion = zona.Children.IndexOf(elemento); break; }
        }

        /// <summary>A quién va el foco al acabar, si estaba en la zona.</summary>
        public UIElement? En { get; set; }

        public void Dispose()
        {
            if (_posicion < 0) return;
            var hijos = _zona.Children;
            var mismoSitio = hijos.Count > 0 ? hijos[Math.Min(_posicion, hijos.Count - 1)] : null;
            foreach (var candidato in new[] { En, mismoSitio }.Concat(hijos))
                if (candidato?.Focus(FocusState.Programmatic) == true) return;
        }
    }

    [LibraryImport("user32.dll")]
    private static partial uint GetDpiForWindow(nint ventana);
}
