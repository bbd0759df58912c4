using System.Text.Json;

namespace JalsaTor.Nucleo;

/// <summary>
/// Las preguntas del acta, y por cuál se va.
/// </summary>
public sealed class PreguntasActa(IReadOnlyList<string> preguntas)
{
    public IReadOnlyList<string> Todas => preguntas;
    public int Actual { get; private set; }
    public int Total => preguntas.Count;
    public bool Terminadas => Actual >= Total;
    public string? Pregunta => Terminadas ? null : preguntas[Actual];
    public bool Enviando { get; private set; }

    /// <summary>Lo que se mandó antes y no se llegó a guardar, para no tener que volver a escribirlo.</summary>
    public string? NoGuardada { get; private set; }

    public void Saltar()
    {
        // Neither a skip nor an answer is accepted while a send is in flight, so the index can't
        // change under it.
        if (Terminadas || Enviando) return;
        NoGuardada = null;
        Actual++;
    }

    /// <returns>Lo que devuelva el envío; <c>null</c> si no se envió o falló.</returns>
    public async Task<ActaLista?> Responder(string texto, Func<int, string, Task<ActaLista?>> enviar)
    {
        texto = texto.Trim();
        if (Terminadas || Enviando) return null;
        if (texto.Length == 0) { Saltar(); return null; }

        var indice = Actual;
        NoGuardada = null;
        // Moves on before the await so the interface already shows the next question; a failure
        // moves back.
        Actual++;
        Enviando = true;
        try { return await enviar(indice, texto); }
        catch (ErrorNube e)
        {
            // Vuelve a la pregunta donde estaba, con lo escrito por si vuelve a enviarse.
            Registro.Escribir($"pregunta {indice}: {e.Tipo} {e.Codigo}");
            // Only ErrorNube rolls back; any other exception propagates with Actual already
            // advanced.
            Actual = indice;
            NoGuardada = texto;
            return null;
        }
        finally { Enviando = false; }
    }
}
