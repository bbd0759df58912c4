// STAND-IN: el almacén de la licencia para aquí. El de verdad (LicenciaDpapi, en 001) la guarda
// cifrada con DPAPI, que solo hay en Windows; este la guarda en memoria.
using JalsaTor.Nucleo;

namespace JalsaTor.Simulada;

public sealed class LicenciaEnMemoria : IAlmacenLicencia
{
    private string? _licencia;

    public string? Leer() => _licencia;
    public void Guardar(string licencia) => _licencia = licencia;
    public void Borrar() => _licencia = null;
}
