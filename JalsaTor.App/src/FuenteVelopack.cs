using JalsaTor.Nucleo;
using Velopack;

namespace JalsaTor.App;

/// <summary>Las versiones nuevas, de donde las publica Velopack.</summary>
internal sealed class FuenteVelopack : IFuenteActualizaciones
{
    /// <summary>Donde se publican las versiones.</summary>
    private const string Versiones = "https://jalsator.com/descargas";

    private readonly UpdateManager _gestor = new(Versiones);
    private UpdateInfo? _nueva;

    /// <summary>Sin instalar (desde el código) no hay versión que comparar: nunca se actualiza.</summary>
    public string Instalada => _gestor.CurrentVersion?.ToString() ?? "";

    public async Task<string?> Buscar()
    {
        _nueva = _gestor.IsInstalled ? await _gestor.CheckForUpdatesAsync() : null;
        return _nueva?.TargetFullRelease.Version.ToString();
    }

    public Task Bajar(Action<int> progreso) => _gestor.DownloadUpdatesAsync(_nueva!, progreso);

    /// <summary>Se instala y se vuelve a abrir como al iniciar sesión: en la bandeja.</summary>
    public void Instalar() => _gestor.ApplyUpdatesAndRestart(_nueva!.TargetFullRelease, [Program.AlIniciar]);
}
