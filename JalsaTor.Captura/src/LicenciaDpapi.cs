/*
 * Keeps a license string in a file encrypted with DPAPI for the current Windows user with a fixed
 * entropy value, and reads it back or deletes it.
 */
using System.Security.Cryptography;
using System.Text;
using JalsaTor.Nucleo;

namespace JalsaTor.Captura;

/// <summary>
/// La clave guardada en disco, atada al usuario de Windows.
/// </summary>
public sealed class LicenciaDpapi(string? archivo = null) : IAlmacenLicencia
{
    /// <summary>
    /// Must match between Protect and Unprotect; a different value makes existing files fail to
    /// decrypt, which Leer turns into null.
    /// </summary>
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("JalsaTor.licencia");

    private string? _archivo = archivo;

    private string Archivo
    {
        // Without a path from the constructor, the file "licencia" under Carpetas.Raiz is used.
        get { return this._archivo ?? Path.Combine(Carpetas.Raiz, "licencia"); }
    }

    public string? Leer()
    {
        try
        {
            // A missing file means no license; IO errors other than decryption failures still
            // propagate.
            if (!File.Exists(this.Archivo))
            
                return null;
            var original = ProtectedData.Unprotect(File.ReadAllBytes(this.Archivo),
                Entropia, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(original);
        }
        // No se traspasa: el llamador debe recibir un null limpio.
        catch (CryptographicException)
        {
            Registro.Escribir("licencia ilegible");
            return null;
        }
    }
    public void Guardar(string licencia)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(this.Archivo)!);
        var cifrado = ProtectedData.Protect(Encoding.UTF8.GetBytes(licencia),
            Entropia, DataProtectionScope.CurrentUser);
        // Written to a side file and then moved over the target, so the file is replaced as a
        // whole rather than rewritten in place.
        var tmp = this.Archivo + ".tmp";
        File.WriteAllBytes(tmp, cifrado);
        File.Move(tmp, this.Archivo, overwrite: true);
    }
    public void Borrar()
    {
        // Deleting a missing file does nothing.
        if (File.Exists(this.Archivo))
        
            File.Delete(this.Archivo);
    }
}
