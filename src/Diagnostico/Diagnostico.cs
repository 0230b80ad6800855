using System.IO;

namespace FmKits.Diagnostico;

/// <summary>
/// Erros que escapam de tudo (outras threads, tarefas que ninguém aguardou) vão para o log,
/// com o programa e a versão, antes de o processo cair.
/// </summary>
public static class Diagnostico
{
    public static void Configurar(string programa, string versao, string arquivoLog)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Registrar(arquivoLog, $"{programa} {versao} unhandled error: {e.ExceptionObject}");
        TaskScheduler.UnobservedTaskException += (_, e) =>
            Registrar(arquivoLog, $"{programa} {versao} unobserved task error: {e.Exception}");
    }

    private static void Registrar(string arquivoLog, string mensagem)
    {
        try
        {
            File.AppendAllText(arquivoLog,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {mensagem}{Environment.NewLine}");
        }
        catch
        {
            // Quem registra a queda não pode cair junto.
        }
    }
}
