namespace JalsaTor.Nucleo;

using static System.Environment;
using System.IO;

/// <summary>
/// Dónde se guarda lo que JalsaTor deja. Va por usuario: nunca en ProgramData, que
/// cualquiera puede escribir.
/// </summary>
public static class Carpetas
{
    // Para los tests, que no pueden escribir en el profile del usuario de verdad y que,
    // si lo hicieran, pisarían lo que hubiera de verdad en el equipo.
    private static string? _raiz;

    /// <summary>Cambia dónde se guarda — en los tests, que no pueden tocar el de verdad.</summary>
    public static void Fijar(string? raiz) => _raiz = raiz;

    /// <summary>Todo cuelga de aquí.</summary>
    public static string Raiz => _raiz
        ?? Path.Combine(GetFolderPath(SpecialFolder.LocalApplicationData), "SYRINO", "JalsaTor");

    /// <summary>Lo grabado y aún sin atender, reunión por reunión.</summary>
    public static string Trozos => Path.Combine(Raiz, "Trozos");

    /// <summary>Observaciones y Respuestas de cada reunión.</summary>
    public static string Subidas => Path.Combine(Raiz, "Subidas");

    /// <summary>El diario. Aquí suele ir primero lo que no va.</summary>
    public static string Logs => Path.Combine(Raiz, "Logs");
}
