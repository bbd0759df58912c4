using System.Reflection;
using JalsaTor.Nucleo;

namespace JalsaTor.App;

/// <summary>Quién es esta app, por si alguna vez hace falta reconocerla.</summary>
internal static class Identidad
{
    public static readonly IdentidadApp Actual = new(Version(), Build(), System.Environment.MachineName, $"Windows {System.Environment.OSVersion.Version}", "web");

    private static string Version()
        => Assembly.GetExecutingAssembly().GetName().Version is { } v
            ? $"{v.Major}.{v.Minor}.{v.Build}"
            : "0.0.0";

    /// <summary>La versión informativa del ensamblado, sin lo que va tras el '+'.</summary>
    private static string Build()
        => Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "0";
}
