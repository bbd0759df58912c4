using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using JalsaTor.Nucleo;

namespace JalsaTor.App;

/// <summary>
/// Lo que toca con el sistema: una sola instancia, arrancar al
/// entrar, que el propio Windows relance la aplicación y que el
/// equipo no se duerma.
/// </summary>
internal static partial class Sistema
{
    private const string Clave = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Nombre = "JalsaTor";
    private const string Tubo = "JalsaTor.paso";

    private static Mutex? _unica;

    /// <summary>Deja de relanzar.</summary>
    [LibraryImport("kernel32.dll")]
    private static partial int UnregisterApplicationRestart();

    [LibraryImport("kernel32.dll")]
    private static partial uint SetThreadExecutionState(uint estado);

    [LibraryImport("kernel32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int RegisterApplicationRestart(string comando, int banderas);

    /// <summary>Solo la primera de la sesión del usuario.</summary>
    public static bool PrimeraInstancia()
    {
        // The Local prefix scopes the mutex to this session, so each signed-in user gets their own
        // instance; the handle is kept in a field so the mutex lives as long as the process.
        _unica = new Mutex(true, "Local\\JalsaTor.unica", out bool primera);
        return primera;
    }

    /// <summary>Suelta la instancia única.</summary>
    public static void SoltarInstancia()
    {
        // ReleaseMutex throws ApplicationException when called from a thread that does not own the
        // mutex, which is ignored so disposal still happens.
        try { _unica?.ReleaseMutex(); }
        catch (ApplicationException) { /* no era nuestro */ }
        _unica?.Dispose();
        _unica = null;
    }

    /// <summary>Le manda a la instancia que ya corre lo que llegó por línea de órdenes.</summary>
    public static void PasarALaOtra(string[] args)
    {
        try
        {
            // CurrentUserOnly means only a pipe opened by the same user can connect here.
            using var tubo = new NamedPipeClientStream(".", Tubo, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // Waits up to three seconds for the running instance; after that the arguments are
            // dropped and only logged.
            tubo.Connect(3000);
            using var escritura = new StreamWriter(tubo);
            // Arguments are joined with newlines, so an argument that itself contains a newline
            // arrives split in two.
            escritura.Write(string.Join("\n", args));
        }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException)
        {
            Registro.Escribir($"pasar a la otra instancia: {e.GetType().Name}");
        }
    }

    /// <summary>
    /// Listens forever on a background thread; the action runs on that thread, not on the interface
    /// thread.
    /// </summary>
    public static void AlPedirPaso(Action<string[]> accion)
    {
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // A single allowed instance and a new server per loop turn means clients are
                    // served one at a time.
                    using var tubo = new NamedPipeServerStream(Tubo, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly);
                    tubo.WaitForConnection();
                    using var lectura = new StreamReader(tubo);
                    string texto = lectura.ReadToEnd();
                    // An empty message becomes an empty array, not an array holding one empty
                    // string.
                    accion(texto.Length == 0 ? [] : texto.Split('\n'));
                }
                catch (IOException e)
                {
                    // Este hilo no puede morirse.
                    Registro.Escribir($"tubo: {e.Message}");
                    // The short pause stops a pipe that keeps failing from spinning the loop.
                    Thread.Sleep(500);
                }
            }
        })
        { IsBackground = true, Name = "paso" }.Start();
    }

    /// <summary>Registra el esquema de URL para que los enlaces abran esta aplicación.</summary>
    public static void ApuntarEsquema(string esquema)
    {
        try
        {
            using var clase = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{esquema}");
            clase.SetValue("", "URL:JalsaTor");
            clase.SetValue("URL Protocol", "");
            using var orden = clase.CreateSubKey(@"shell\open\command");
            // Windows replaces %1 with the full link; the quotes keep paths and links with spaces
            // as one argument.
            orden.SetValue("", $"\"{Environment.ProcessPath}\" \"%1\"");
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException)
        {
            Registro.Escribir($"esquema: {e.GetType().Name}");
        }
    }

    /// <summary>Deja el icono de la bandeja a la vista, una sola vez.</summary>
    public static void IconoALaVista()
    {
        try
        {
            using var marca = Registry.CurrentUser.CreateSubKey(@"Software\SYRINO\JalsaTor");
            // The mark is written only after promoting the icon, so until then every call searches
            // the list again.
            if (marca.GetValue("IconoALaVista") != null)
                return;  // Una vez basta: la bandeja la gobierna el usuario.

            using var lista = Registry.CurrentUser.OpenSubKey(@"Control Panel\NotifyIconSettings");
            if (lista is null)
                return;  // Win10, o tarde: el registro de la clave se crea al mostrar el icono.

            foreach (var nombre in lista.GetSubKeyNames())
            {
                using var icono = lista.OpenSubKey(nombre, writable: true);
                string? ruta = icono?.GetValue("ExecutablePath") as string;
                // Only the entry whose executable path matches this process, ignoring case, is
                // changed.
                if (ruta is null || !string.Equals(ruta, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
                    continue;

                icono!.SetValue("IsPromoted", 1, RegistryValueKind.DWord);
                marca.SetValue("IconoALaVista", 1, RegistryValueKind.DWord);
                Registro.Escribir("icono de la bandeja a la vista");
                return;
            }
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            Registro.Escribir($"icono a la vista: {e.GetType().Name}");
        }
    }

    public static void AbrirAlIniciar(bool si)
    {
        try
        {
            using var clave = Registry.CurrentUser.CreateSubKey(Clave);
            // The same flag as the restart registration lets the start treat both as a launch not
            // started by hand.
            if (si) clave.SetValue(Nombre, $"\"{Environment.ProcessPath}\" {Program.AlIniciar}");
            else clave.DeleteValue(Nombre, throwOnMissingValue: false);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException)
        {
            // No merece que el programa muera porque no pudo abrirse a sí mismo.
            Registro.Escribir($"abrir al iniciar: {e.GetType().Name}");
        }
    }

    public static bool AbreAlIniciar()
    {
        using var clave = Registry.CurrentUser.OpenSubKey(Clave);
        return clave?.GetValue(Nombre) != null;
    }

    /// <summary>Por si lo arrancó el sistema al iniciar sesión; de momento siempre false.</summary>
    public static bool ArrancoAlIniciarSesion() => false;

    /// <summary>Pide a Windows que relance la aplicación si muere, o deja de pedirlo.</summary>
    public static void VolverSiMuere(bool si)
    {
        // Both calls return zero on success; any other value is logged in hex.
        int error = si ? RegisterApplicationRestart(Program.AlIniciar, 0) : UnregisterApplicationRestart();
        if (error != 0) Registro.Escribir($"reinicio automático: {error:X8}");
    }

    /// <summary>El equipo no se va a dormir mientras se recibe.</summary>
    public static void NoDormir(bool si)
        => SetThreadExecutionState(si ? 0x80000001u : 0x80000000u);  // ES_CONTINUOUS sin ES_SYSTEM_REQUIRED suelta la petición anterior.
}
