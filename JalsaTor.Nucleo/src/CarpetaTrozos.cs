using System.IO;
using System.Text.RegularExpressions;

namespace JalsaTor.Nucleo;

/// <summary>
/// Lo grabado, una carpeta por reunión: sus trozos (mic-0000.aac…), el .subido de cada trozo ya
/// en la nube, el .tope del que no entró en el máximo de la reunión, las marcas de la reunión
/// (grabando, creada, cerrada, lista) y la cuenta de la que es. Todo se lee del disco cada vez,
/// sin nada en memoria: la llaman a la vez la grabación, las subidas y las pasadas de fondo.
/// </summary>
public sealed partial class CarpetaTrozos
{
    private const string Subido = ".subido";
    private const string FueraDelTope = ".tope";
    private const string Dueno = "cuenta";

    /// <summary>Cuánto puede llevar callada una reunión cortada para seguir grabándola.</summary>
    private static readonly TimeSpan Reanudable = TimeSpan.FromMinutes(15);

    /// <summary>Cuánto se deja una carpeta sin audio antes de barrerla.</summary>
    private static readonly TimeSpan Gracia = TimeSpan.FromHours(1);

    private readonly string _raiz;

    public CarpetaTrozos(string? raiz) => _raiz = raiz ?? Carpetas.Trozos;

    public string De(Guid reunion) => Path.Combine(_raiz, reunion.ToString());

    public string Archivo(Guid reunion, Pista pista, int indice)
        => Path.Combine(De(reunion), $"{pista.Nombre()}-{indice:D4}.aac");

    /// <summary>"mic-0003.aac" → (Mic, 3); lo que no es un trozo, null.</summary>
    public static (Pista Pista, int Indice)? LeerNombre(string nombre)
        => NombreTrozo().Match(nombre) is { Success: true } m
           && Pistas.Leer(m.Groups[1].Value) is { } pista
           && int.TryParse(m.Groups[2].Value, out var indice)
            ? (pista, indice)
            : null;

    [GeneratedRegex(@"^([a-z]+)-(\d{4,})\.aac$")]
    private static partial Regex NombreTrozo();

    /// <summary>Uno más que el último trozo de la pista: un hueco no hace repetir un índice.</summary>
    public int SiguienteIndice(Guid reunion, Pista pista)
        => Trozos(reunion, leerSegundos: false).Where(t => t.Pista == pista).Select(t => t.Indice + 1).DefaultIfEmpty(0).Max();

    /// <summary>Lo que dura la reunión en disco: la más larga de sus dos pistas, que van a la vez.</summary>
    public double Segundos(Guid reunion)
        => Trozos(reunion).GroupBy(t => t.Pista).Select(p => p.Sum(t => t.Segundos)).DefaultIfEmpty(0).Max();

    public double Segundos(Guid reunion, Pista pista) => Trozos(reunion).Where(t => t.Pista == pista).Sum(t => t.Segundos);

    /// <summary>Los trozos codificados, subidos o no, cada pista en el orden de sus índices.</summary>
    public IReadOnlyList<Trozo> Trozos(Guid reunion) => Trozos(reunion, leerSegundos: true);

    private List<Trozo> Trozos(Guid reunion, bool leerSegundos)
    {
        if (!Directory.Exists(De(reunion))) return [];
        return [.. Directory.EnumerateFiles(De(reunion), "*.aac")
            .Order(StringComparer.Ordinal)
            .Select(f => (Fichero: f, Nombre: LeerNombre(Path.GetFileName(f))))
            .Where(x => x.Nombre != null)
            .Select(x => new Trozo(reunion, x.Nombre!.Value.Pista, x.Nombre.Value.Indice,
                leerSegundos ? SegundosDe(x.Fichero) : 0, x.Fichero))];
    }

    private static double SegundosDe(string aac)
    {
        using var fichero = File.OpenRead(aac);
        var (tramas, frecuencia, _) = Adts.Leer(fichero);
        return Adts.Segundos(tramas, frecuencia);
    }

    /// <summary>Los trozos de cada pista que se esperan arriba: los que no entraron en el máximo no cuentan.</summary>
    public IReadOnlyDictionary<Pista, int> Cuentas(Guid reunion)
    {
        var trozos = Trozos(reunion, leerSegundos: false).Where(t => !File.Exists(t.Archivo + FueraDelTope)).ToList();
        return Enum.GetValues<Pista>().ToDictionary(p => p, p => trozos.Count(t => t.Pista == p));
    }

    public void Marcar(Guid reunion, string marca)
    {
        Directory.CreateDirectory(De(reunion));
        File.WriteAllBytes(Path.Combine(De(reunion), marca), []);
    }

    public void Desmarcar(Guid reunion, string marca) => Quitar(Path.Combine(De(reunion), marca));

    public bool Tiene(Guid reunion, string marca) => File.Exists(Path.Combine(De(reunion), marca));

    public bool EstaSubido(Trozo t) => File.Exists(t.Archivo + Subido);

    public void MarcarSubido(Trozo t) => File.WriteAllBytes(t.Archivo + Subido, []);

    public void MarcarFueraDelTope(Trozo t, bool fuera)
    {
        if (fuera) File.WriteAllBytes(t.Archivo + FueraDelTope, []);
        else Quitar(t.Archivo + FueraDelTope);
    }

    /// <summary>Borra los trozos ya subidos; si no queda audio, la carpeta entera.</summary>
    public void BorrarSubidos(Guid reunion)
    {
        foreach (var t in Trozos(reunion, leerSegundos: false).Where(EstaSubido))
        {
            Quitar(t.Archivo);
            Quitar(t.Archivo + Subido);
            Quitar(t.Archivo + FueraDelTope);
        }
        if (Directory.Exists(De(reunion)) && !TieneAudio(reunion)) Borrar(reunion);
    }

    public IEnumerable<Guid> ConActa() => Reuniones().Where(id => Tiene(id, "lista"));

    /// <summary>Las que aún tienen audio por llevar y no se han cerrado arriba; no las que se graban.</summary>
    public IEnumerable<Guid> Rescatables()
        => Reuniones().Where(id => !Tiene(id, "cerrada") && !Tiene(id, "grabando") && Trozos(id, leerSegundos: false).Count > 0);

    /// <summary>Las cerradas arriba que esperan su acta.</summary>
    public IEnumerable<Guid> PorSeguir() => Reuniones().Where(id => Tiene(id, "cerrada") && !Tiene(id, "lista"));

    /// <summary>Si es de la cuenta. Una sin dueño apuntado la puede tomar cualquiera; una con dueño, nadie más.</summary>
    public bool EsDe(Guid reunion, string? cuenta) => DuenoDe(reunion) is not { } dueno || dueno == cuenta;

    /// <summary>Apunta de quién es; sin cuenta no borra la que hubiera.</summary>
    public void ApuntarCuenta(Guid reunion, string? cuenta)
    {
        Directory.CreateDirectory(De(reunion));
        if (cuenta is not null) File.WriteAllText(Path.Combine(De(reunion), Dueno), cuenta);
    }

    /// <summary>
    /// La reunión de la cuenta que se quedó grabando (el equipo se cortó), si se oyó hace menos de
    /// <see cref="Reanudable"/>: la más reciente. Las más viejas dejan de ser "grabando" y se llevan como las demás.
    /// </summary>
    public Guid? ParaReanudar(DateTime ahora, string? cuenta)
    {
        Guid? elegida = null;
        var ultima = DateTime.MinValue;
        foreach (var id in Reuniones().Where(id => Tiene(id, "grabando") && EsDe(id, cuenta)).ToList())
        {
            var oida = UltimaEscritura(id);
            if (ahora - oida > Reanudable) Desmarcar(id, "grabando");
            else if (oida > ultima) (elegida, ultima) = (id, oida);
        }
        return elegida;
    }

    public void Borrar(Guid reunion)
    {
        if (Directory.Exists(De(reunion))) Directory.Delete(De(reunion), true);
    }

    public IEnumerable<Guid> ConPcm() => Reuniones().Where(id => Directory.EnumerateFiles(De(id), "*.pcm").Any());

    /// <summary>
    /// Barre las carpetas que ya no sirven: las que tienen su acta (lo que queda no entró) y las
    /// que se quedaron sin audio hace más de <see cref="Gracia"/>. La que se graba, nunca.
    /// </summary>
    public void BorrarHuerfanas(DateTime ahora, Guid? grabando)
    {
        foreach (var id in Reuniones().Where(id => id != grabando).ToList())
            if (Tiene(id, "lista") || (!TieneAudio(id) && ahora - UltimaEscritura(id) > Gracia))
                Borrar(id);
    }

    private IEnumerable<Guid> Reuniones()
        => Directory.Exists(_raiz)
            ? Directory.EnumerateDirectories(_raiz).Select(d => Guid.TryParse(Path.GetFileName(d), out var id) ? id : (Guid?)null).OfType<Guid>()
            : [];

    private bool TieneAudio(Guid reunion)
        => Directory.EnumerateFiles(De(reunion)).Any(f => f.EndsWith(".aac") || f.EndsWith(".pcm"));

    private DateTime UltimaEscritura(Guid reunion)
        => Directory.EnumerateFiles(De(reunion)).Select(File.GetLastWriteTimeUtc)
            .Append(Directory.GetCreationTimeUtc(De(reunion))).Max();

    private string? DuenoDe(Guid reunion)
        => File.Exists(Path.Combine(De(reunion), Dueno)) ? File.ReadAllText(Path.Combine(De(reunion), Dueno)) : null;

    private static void Quitar(string fichero)
    {
        if (File.Exists(fichero)) File.Delete(fichero);
    }
}
