namespace JalsaTor.Nucleo;

/// <summary>Quién llama a la nube: la versión, la build, el aparato, el sistema y la variante.</summary>
public sealed record IdentidadApp(string Version, string Build, string Aparato, string Sistema, string Variante)
{
    /// <summary>Todo en una línea, para el diario.</summary>
    public string UserAgent => $"JalsaTor/{Version} ({Sistema}; {Variante}; {Build}; {Aparato})";
}
