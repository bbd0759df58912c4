namespace JalsaTor.App;

/// <summary>Lo que enseña la ventana. El primero es el de antes de arrancar.</summary>
internal enum Estado
{
    /// <summary>Hasta que <see cref="Modelo.Arrancar"/> sabe si se ha entrado.</summary>
    Arrancando,

    /// <summary>Sin entrar: la pantalla de entrada.</summary>
    Fuera,

    /// <summary>Esperando el código que llegó al correo.</summary>
    Codigo,

    /// <summary>Lista para grabar.</summary>
    Lista,

    Grabando,

    /// <summary>Subiendo lo grabado, o leyendo un archivo.</summary>
    Subiendo,

    /// <summary>La nube está escribiendo el acta.</summary>
    Procesando,

    /// <summary>El acta ha llegado.</summary>
    Acta,

    /// <summary>Algo de este equipo impide grabar.</summary>
    Error,
}
