/*
 * Log folder housekeeping. All_comp gzips every file of a folder except the one named conservar
 * into destino and deletes each original. Tamanio deletes the oldest prefix*extension files until
 * their total fits maxMB. Both report any exception through WriteLine, so a failure ends that pass
 * and later files stay untouched.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Enviode1000
{
    public partial class Program
    {
        // Comprime con gzip cada archivo de la carpeta salvo conservar, en destino, y borra el original
        static void All_comp(string carpeta, string destino, string conservar)
        {
            try
            {
                Directory.CreateDirectory(destino);
                foreach (string archivo in Directory.GetFiles(carpeta))
                {
                    // The match is on the bare file name and is case-sensitive. An existing .gz of
                    // the same name in destino is overwritten by File.Create.
                    if (Path.GetFileName(archivo) == conservar)
                    {
                        continue;
                    }
                    using (FileStream original = File.OpenRead(archivo))
                    using (FileStream comprimido = File.Create(Path.Combine(destino, Path.GetFileName(archivo) + ".gz")))
                    using (GZipStream gzip = new GZipStream(comprimido, CompressionMode.Compress))
                    {
                        original.CopyTo(gzip);
                    }
                    // Reached only after the using block has closed the gzip stream. If copying
                    // threw, the catch runs first and the original stays.
                    File.Delete(archivo);
                }
            }
            catch (Exception ex)
            {
                WriteLine("***;", ";Error All_comp " + ex.ToString());
            }
        }

        // Borra los archivos prefijo*extension mas viejos de la carpeta hasta que ocupen maxMB o menos
        static void Tamanio(string carpeta, string prefijo, string extension, long maxMB, int _)
        {
            try
            {
                FileInfo[] archivos = new DirectoryInfo(carpeta).GetFiles(prefijo + "*" + extension).OrderBy(f => f.LastWriteTime).ToArray();
                long total = archivos.Sum(f => f.Length);
                foreach (FileInfo archivo in archivos)
                {
                    // Files go oldest first by LastWriteTime. With maxMB 10 the limit is 10 × 1024
                    // × 1024 = 10485760 bytes, and deleting stops once the running total is at or
                    // under it.
                    if (total <= maxMB * 1024 * 1024)
                    {
                        break;
                    }
                    total -= archivo.Length;
                    archivo.Delete();
                    WriteLine("***;", ";Log borrado por tamaño: " + archivo.Name);
                }
            }
            catch (Exception ex)
            {
                WriteLine("***;", ";Error Tamanio " + ex.ToString());
            }
        }
    }
}
