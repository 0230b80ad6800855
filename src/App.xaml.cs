using System.Windows;
using FmKits.Diagnostico;
using FmKits.Localizacao;
using KitConverter.Services;
using KitConverter.Views;

namespace KitConverter;

public partial class App : Application
{
    // Tudo que escapar dos try/catch da UI vira mensagem amigável + log.
    public App() => DispatcherUnhandledException += (_, e) =>
    {
        // Marking the exception handled keeps the app running after the message box instead of
        // letting WPF terminate the process.
        e.Handled = true;
        LogService.Registrar($"Unhandled error: {e.Exception}");
        CaixaWindow.Aviso(MainWindow, Loc.T("app.erro"), e.Exception.Message);
    };

    protected override void OnStartup(StartupEventArgs e)
    {
        // Conversão pela linha de comando:
        //   --converter <entrada> <saida> [--gola <id>] [--polo] [--sem-site]
        // (saída terminada em _pes.png só regrava a textura de entrada como PNG, sem converter)
        if (e.Args.Length >= 3 && e.Args[0] == "--converter")
        {
            string entrada = e.Args[1];
            // Only the .ftex extension, in any letter case, selects the Ftex reader; every other
            // input is opened as an ordinary image.
            var fmt = entrada.EndsWith(".ftex", StringComparison.OrdinalIgnoreCase) ? Ftex.Abrir(entrada) : Imagem.Abrir(entrada);
            // This suffix check is case-sensitive, unlike the .ftex check, so "_PES.PNG" goes
            // through the full conversion.
            if (e.Args[2].EndsWith("_pes.png")) fmt.SalvarPng(e.Args[2]);
            else
            {
                // A "--gola" given as the last argument is ignored, and a non-numeric value after
                // it makes int.Parse throw.
                int i = Array.IndexOf(e.Args, "--gola");
                var kit = Conversor.Converter(fmt, new OpcoesConversao { GolaPolo = e.Args.Contains("--polo"),
                    Gola = i >= 0 && i + 1 < e.Args.Length ? int.Parse(e.Args[i + 1]) : null,
                    AssinaturaSite = !e.Args.Contains("--sem-site") });
                kit.Kit.SalvarPng(e.Args[2]);
            }
            // Command-line runs never reach base.OnStartup, so the main window is never created.
            Shutdown();
            return;
        }
        // Localization has to start before the log line below, which reads the current language
        // code.
        Loc.Iniciar();
        Diagnostico.Configurar("Kit Converter All", AtualizacaoService.TextoVersaoAtual, LogService.CaminhoArquivo);
        LogService.Registrar($"===== Kit Converter All {AtualizacaoService.TextoVersaoAtual} started ({Environment.OSVersion.VersionString}, language {Loc.Atual.Codigo}) =====");
        AtualizacaoService.LimparSobras();
        base.OnStartup(e);
    }
}
