using System.IO;

namespace KitConverter.Services;

/// <summary>
/// Registro em texto na pasta de dados do programa. Ao passar de 5 MB o
/// arquivo atual vira log.txt.old e um novo é começado.
/// </summary>
public static class LogService
{
    public static string PastaPrograma =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "KitConverter");

    public static string CaminhoArquivo => Path.Combine(PastaPrograma, "log.txt");

    private static readonly object _trava = new();
    private const long TamanhoMaximoBytes = 5L * 1024 * 1024;

    public static void Registrar(string mensagem)
    {
        try
        {
            // The lock keeps rotation and append together when several threads log at once.
            lock (_trava)
            {
                Directory.CreateDirectory(PastaPrograma);
                var arq = new FileInfo(CaminhoArquivo);
                // Rotation happens before the append, so the file can end up slightly over 5 MB.
                // Only one old copy is kept and it is overwritten.
                if (arq.Exists && arq.Length > TamanhoMaximoBytes)
                    File.Move(CaminhoArquivo, CaminhoArquivo + ".old", true);
                File.AppendAllText(CaminhoArquivo,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {mensagem}{Environment.NewLine}");
            }
        }
        catch
        {
            // O log nunca pode derrubar o programa.
        }
    }
}
