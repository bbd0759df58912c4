using System.Globalization;

namespace JalsaTor.Nucleo;

/// <summary>En qué idioma va la app y el acta</summary>
/// <remarks>
/// La cultura que dice el puesto de trabajo manda cuando no se fijó otra cosa.
/// </remarks>
public static class Idioma
{
    /// <summary>Fija el idioma ("es" o "en"); con otro, vuelve a mirar la cultura del puesto</summary>
    public static void Fijar(string? codigo) => _fijado = codigo is "es" or "en" ? codigo : null;

    /// <summary>Lo fijado; null si aún no se ha elegido y mira el puesto de trabajo</summary>
    public static string? Fijado => _fijado;

    /// <summary>"es" o "en": lo fijado o, en su defecto, el de la cultura del puesto</summary>
    /// <remarks>
    /// Todo lo que no sea claramente castellano se trata como inglés.
    /// </remarks>
    public static string Codigo => _fijado
                                   ?? (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es" ? "es" : "en");

    /// <summary>Si el idioma de la app es castellano</summary>
    public static bool EsEspanol => Codigo == "es";

    /// <summary>La palabra de uno u otro idioma según el que se fijó</summary>
    public static string Elegir(string es, string en) => EsEspanol ? es : en;

    /// <summary>
    /// Null means no choice was made and the UI culture decides; any code other than "es" or "en"
    /// also resets it to null.
    /// </summary>
    private static string? _fijado;
}
