namespace JalsaTor.Nucleo;

using System;
using System.IO;
using System.Threading;

/// <summary>
/// El diario. Sin consola en una app de ventanas, un '.log' en Logs\ es lo único que queda
/// cuando el usuario dice '¿por qué se cayó?'.
/// </summary>
public static class Registro
{
    /// <summary>
    /// One lock for the whole process, so the size check, the rename and the append of two threads
    /// do not interleave.
    /// </summary>
    private static readonly Lock Cerrojo = new();
    /// <summary>
    /// 2 MiB; past that the file is renamed to ".1", replacing the previous one, so at most about
    /// two files' worth is kept.
    /// </summary>
    private const long Maximo = 2 * 1024 * 1024;

    /// <summary>Dónde queda para diagnosticar. Tocarlo no arregla nada.</summary>
    public static string Fichero => Path.Combine(Carpetas.Logs, "diagnostico.log");

    /// <summary>Añade una línea con su hora. No avisa de que no ha podido: el diario no tiene a quién.</summary>
    public static void Escribir(string linea)
    {
        try
        {
            // Creating the folder on each call keeps logging working even if Logs was deleted
            // while running.
            using (Cerrojo.EnterScope())
            {
                Directory.CreateDirectory(Carpetas.Logs);
                var f = new FileInfo(Fichero);
                if (f.Exists && f.Length > Maximo)
                    File.Move(Fichero, Fichero + ".1", overwrite: true);
                File.AppendAllText(Fichero,
                    $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {linea}{Environment.NewLine}");
            }
        }
        catch (IOException) { }            // el diario aguanta un no sin tumbar lo grabando
        catch (UnauthorizedAccessException) { }
    }
}
