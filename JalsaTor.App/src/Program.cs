using JalsaTor.Nucleo;
using Velopack;

namespace JalsaTor.App;

/// <summary>
/// Entry point: installer hooks run first, then the single-instance check, and only the first
/// instance of the session goes on to start the interface.
/// </summary>
internal static class Program
{
    public const string AlIniciar = "--al-iniciar";

    [STAThread]
    private static void Main(string[] args)
    {
        VelopackApp.Build()
            .OnFirstRun(_ => Sistema.AbrirAlIniciar(true))
            // Lo primero, nada más: aplazaba la desinstalación, que lanza el paquete para borrarse y se quedaba esperando en silencio hasta cerrar la ventana.
            .OnBeforeUninstallFastCallback(_ => Sistema.AbrirAlIniciar(false))
            .Run();

        // Lo que el arranque lanza por su cuenta a veces se pierde igual.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Registro.Escribir($"excepción sin capturar: {e.ExceptionObject}");
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) => { Registro.Escribir($"tarea con excepción sin mirar: {e.Exception}"); e.SetObserved(); };

        // A second copy hands its arguments to the running one and exits without opening any
        // window.
        if (!Sistema.PrimeraInstancia())
        {
            Sistema.PasarALaOtra(args);
            return;
        }

        // El idioma de la interfaz, fijado antes de abrirla.
        var ajustes = new Ajustes(null);
        Idioma.Fijar(ajustes.Idioma);

        Registro.Escribir($"arranca {Identidad.Actual.UserAgent}");

        // El SDK de Windows App genera el código WinRT; sin esto la interfaz no carga.
        WinRT.ComWrappersSupport.InitializeComWrappers(null);
        Microsoft.UI.Xaml.Application.Start(p =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(
                    Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread()));

            // The flag from the sign-in entry, or the same flag passed by the restart
            // registration, marks a launch not started by hand.
            _ = new App(args.Contains(AlIniciar) || Sistema.ArrancoAlIniciarSesion(), args);
        });
    }
}
