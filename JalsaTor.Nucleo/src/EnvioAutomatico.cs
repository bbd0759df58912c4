namespace JalsaTor.Nucleo;

/// <summary>El acta de cada reunión al correo de la cuenta, si en los ajustes se quiso.</summary>
public sealed class EnvioAutomatico(Ajustes ajustes, Nube nube)
{
    /// <returns>Lo que se envió, o null si no se quiso enviar.</returns>
    public async Task<ResultadoEnvio?> Si(Guid id, string? correoCuenta, CancellationToken ct = default)
        => ajustes.EnviarActaAlTerminar
            ? await nube.EnviarActa(id, aMi: true, para: [], nota: null, correoCuenta, ct, [Exportacion.PorDefecto])
            : null;
}
