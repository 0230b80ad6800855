/*
 * Main window that sets up shared state and coordinates startup, updates and window buttons. The
 * constructor clamps the window to the screen, loads the configured polo collar numbers into
 * KitPes.GolasPolo, wires the profile list, and gives the Individual and Lote views one Clubes
 * instance plus Definir for status text. On Loaded, IniciarAsync loads the clubs, shows the
 * post-update banner or starts a background update check, then opens any command-line paths. The
 * update banner is filled by VerificarAtualizacaoAsync and acted on by Atualizar_Click, which
 * stores its target in _atualizacao and blocks repeat clicks with _atualizando.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FmKits.Localizacao;
using KitConverter.Services;
using KitConverter.Views;

namespace KitConverter;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set only by VerificarAtualizacaoAsync; while it is null, Atualizar_Click returns without
    /// doing anything.
    /// </summary>
    AtualizacaoService.InfoAtualizacao? _atualizacao;
    /// <summary>
    /// Blocks a second click during a download; it is reset only in the catch block, because
    /// success shuts the application down.
    /// </summary>
    bool _atualizando;

    public MainWindow()
    {
        InitializeComponent();
        JanelaMaximizada.Corrigir(this);

        // limita ao tamanho da tela: sem isto o conteúdo é cortado na borda
        var area = SystemParameters.WorkArea;
        // A 20-unit margin is kept inside the work area: a 1366-wide area and a 1400-wide window
        // give 1346.
        Width = Math.Min(Width, area.Width - 20);
        Height = Math.Min(Height, area.Height - 20);

        TextoVersao.Text = "v" + AtualizacaoService.TextoVersaoAtual;
        // The set is a static readonly field, so it is refilled in place; KitPes.Polo reads it on
        // every call, so the configured list replaces GolasPoloPadrao for every kit.
        KitPes.GolasPolo.Clear();
        KitPes.GolasPolo.UnionWith(Configuracao.Atual.GolasPolo);

        Perfil.ItemsSource = Perfis.Todos;
        Perfil.SelectedItem = Perfis.Atual;
        // The handler is attached after SelectedItem is set, so the initial selection does not
        // save the configuration.
        Perfil.SelectionChanged += Perfil_SelectionChanged;

        // Both views share the same Clubes instance, loaded later in IniciarAsync, and write their
        // status through Definir.
        Individual.Iniciar(_clubes, Definir);
        Lote.Iniciar(_clubes, Definir);

        Loaded += async (_, _) => await IniciarAsync();

        // captura de tela: a janela abre fora da área visível e grava os PNGs
        if (Environment.GetEnvironmentVariable("KC_CAPTURA") != null)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Manual startup location makes WPF honour Left and Top, which put the window off
            // screen while it still renders.
            Left = -5000;
            Top = 0;
        }
    }

    /// <summary>
    /// Espera o programa carregar e grava os PNGs da janela inteira e do
    /// popup de golas. Fecha ao terminar.
    /// </summary>
    async Task CapturarAsync(string saida)
    {
        // Fixed waits give the clubs time to load, the tab switch time to lay out and the popup
        // time to draw before each capture.
        await Task.Delay(9000);

        if (Environment.GetEnvironmentVariable("KC_ABA") == "lote")
            AbaLote.IsChecked = true;
        await Task.Delay(500);

        GravarPng((FrameworkElement)Content, saida);

        // popup de golas: abre e grava à parte
        if (Individual.PopupGolas.Child is FrameworkElement golas)
        {
            Individual.PopupGolas.IsOpen = true;
            await Task.Delay(800);
            // ChangeExtension with null removes the extension, so "tela.png" becomes
            // "tela_golas.png".
            GravarPng(golas, Path.ChangeExtension(saida, null) + "_golas.png");
        }

        Close();
    }

    internal static void GravarPng(FrameworkElement v, string arquivo)
    {
        // The bitmap size is the element's actual size truncated to whole numbers, at 96 DPI, so
        // one pixel per device-independent unit.
        var rt = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)v.ActualWidth, (int)v.ActualHeight, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        rt.Render(v);
        var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
        png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rt));
        using var f = File.Create(arquivo);
        png.Save(f);
    }

    // os clubes, carregados uma vez ao abrir o programa
    readonly Clubes _clubes = new();

    async Task IniciarAsync()
    {
        Definir(Loc.T("main.carregandoClubes"));
        // CarregarAsync returns the summary text shown in InfoClubes.
        InfoClubes.Text = await _clubes.CarregarAsync();
        Definir(Loc.T("main.pronto"));

        // logo depois de atualizar, não revelamos que existe mais uma versão
        if (Environment.GetCommandLineArgs().Contains("--atualizado"))
            MostrarAtualizado();
        else
            _ = VerificarAtualizacaoAsync();   // não bloqueia o uso do programa

        // arquivos/pastas abertos "com" o programa
        foreach (var arg in Environment.GetCommandLineArgs().Skip(1).Where(a => a != "--atualizado"))
        {
            // Arguments after the executable path, except "--atualizado", are handled here: a file
            // opens in the single view, a folder switches to the batch tab and is added there, and
            // any other path is ignored.
            if (File.Exists(arg))
                await Individual.AbrirAsync(arg);
            else if (Directory.Exists(arg))
            {
                AbaLote.IsChecked = true;
                Lote.Adicionar(arg);
            }
        }

        // captura de tela: grava os PNGs e fecha
        if (Environment.GetEnvironmentVariable("KC_CAPTURA") is string saida)
            await CapturarAsync(saida);
    }

    void Aba_Checked(object sender, RoutedEventArgs e)
    {
        // Checked dispara antes do InitializeComponent terminar
        if (Individual == null || Lote == null) return;
        // IsChecked is a nullable bool, so only an explicit true selects the batch tab.
        bool lote = AbaLote.IsChecked == true;
        Individual.Visibility = lote ? Visibility.Collapsed : Visibility.Visible;
        Lote.Visibility = lote ? Visibility.Visible : Visibility.Collapsed;
        // Only the view that just became visible is reloaded.
        if (lote) Lote.Recarregar();
        else Individual.Recarregar();
    }

    void Perfil_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Perfil.SelectedItem is not Perfil perfil) return;
        // The chosen profile is saved at once, then the single view is updated to match it.
        Configuracao.Atual.Perfil = perfil.Id;
        Configuracao.Atual.Salvar();
        Individual?.AtualizarPerfil();
    }

    void Definir(string texto) => Status.Text = texto;

    // ===== ATUALIZAÇÃO (busca a cada inicialização, mas nunca bloqueia o uso) =====

    /// <summary>
    /// Logo após atualizar: faixa verde confirmando a nova versão,
    /// na primeira abertura.
    /// </summary>
    void MostrarAtualizado()
    {
        // Reuses the update banner: the Atualizar button is hidden and the Depois button becomes a
        // close button.
        BannerAtualizacao.Background = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0x0C, 0x24, 0x16));
        BannerAtualizacao.BorderBrush = CirculoAtualizacao.Background =
            new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x4A, 0xDE, 0x80));
        GlifoAtualizacao.Text = "\uE73E";   // check
        TituloAtualizacao.Text = Loc.T("upd.atualizado", AtualizacaoService.TextoVersaoAtual);
        TextoAtualizacao.Text = Loc.T("upd.ultima");
        BotaoAtualizar.Visibility = Visibility.Collapsed;
        BotaoDepois.Content = Loc.T("upd.fechar");
        BannerAtualizacao.Visibility = Visibility.Visible;
    }

    async Task VerificarAtualizacaoAsync()
    {
        // Runs without being awaited, so the banner appears whenever the check completes; a null
        // result leaves the banner hidden.
        _atualizacao = await AtualizacaoService.VerificarAsync();
        if (_atualizacao is null) return;

        TituloAtualizacao.Text = Loc.T("upd.tituloVersao", _atualizacao.Versao);
        // With no release notes, a generic text built from the current version is shown; the
        // tooltip carries the notes only when there are some.
        TextoAtualizacao.Text = _atualizacao.Notas.Length > 0
            ? _atualizacao.Notas
            : Loc.T("upd.texto", AtualizacaoService.TextoVersaoAtual);
        TextoAtualizacao.ToolTip = _atualizacao.Notas.Length > 0 ? _atualizacao.Notas : null;
        // PodeSeAtualizar is the same flag Atualizar_Click uses to choose between installing in
        // place and opening the download page.
        BotaoAtualizar.Content = AtualizacaoService.PodeSeAtualizar
            ? Loc.T("upd.agora")
            : Loc.T("upd.baixar");
        BannerAtualizacao.Visibility = Visibility.Visible;
    }

    void Depois_Click(object sender, RoutedEventArgs e) =>
        BannerAtualizacao.Visibility = Visibility.Collapsed;

    async void Atualizar_Click(object sender, RoutedEventArgs e)
    {
        if (_atualizacao is null || _atualizando) return;

        // sem atualização automática: abre a página de download
        if (!AtualizacaoService.PodeSeAtualizar)
        {
            AbrirLink(_atualizacao.Url);
            return;
        }

        // The banner is locked: the button is disabled, Depois is hidden and the progress bar is
        // shown.
        _atualizando = true;
        BotaoAtualizar.IsEnabled = false;
        BotaoDepois.Visibility = Visibility.Collapsed;
        ProgressoAtualizacao.Value = 0;
        ProgressoAtualizacao.Visibility = Visibility.Visible;
        TextoAtualizacao.Text = Loc.T("upd.baixando");

        try
        {
            // Progress created on the UI thread runs its callback there, so the lambda can update
            // controls directly.
            var progresso = new Progress<double>(p =>
            {
                ProgressoAtualizacao.Value = p;
                TextoAtualizacao.Text = Loc.T("upd.baixandoP", p);
            });

            await AtualizacaoService.BaixarAsync(_atualizacao, progresso);

            TextoAtualizacao.Text = Loc.T("upd.instalando");
            AtualizacaoService.InstalarEReabrir();
            // The process exits after the installer is started, so the success path never resets
            // the update state.
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
            or UnauthorizedAccessException or InvalidDataException
            or TaskCanceledException or System.ComponentModel.Win32Exception)
        {
            // Restores the banner so the user can retry; exception types not listed in the filter
            // are not caught here.
            _atualizando = false;
            BotaoAtualizar.IsEnabled = true;
            BotaoDepois.Visibility = Visibility.Visible;
            ProgressoAtualizacao.Visibility = Visibility.Collapsed;
            TextoAtualizacao.Text = Loc.T("upd.naoTerminou");
            // erro de segurança é grave: diz isso antes do navegador
            if (ex is InvalidDataException)
                CaixaWindow.Aviso(this,
                    Loc.T("upd.falhou"),
                    Loc.T("upd.seguranca"));
            else
                CaixaWindow.Aviso(this,
                    Loc.T("upd.falhou"),
                    (ex is UnauthorizedAccessException
                        ? Loc.T("upd.semPermissao")
                        : Loc.T("upd.erro", ex.Message)) +
                    "\n\n" + Loc.T("upd.navegador", _atualizacao.Url));
        }
    }

    // ===== LINKS =====
    void Site_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
        AbrirLink("https://kits-site.example/");

    void Twitter_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
        AbrirLink("https://x.com/kits_exemplo");

    /// <summary>
    /// UseShellExecute hands the URL to the system's default handler; a missing handler is ignored
    /// instead of crashing the window.
    /// </summary>
    static void AbrirLink(string url)
    {
        try { System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (System.Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }

    // ===== JANELA =====
    void Minimizar_Click(object sender, RoutedEventArgs e) =>
        WindowState = WindowState.Minimized;

    /// <summary>
    /// Switches between maximized and normal; a minimized window becomes maximized.
    /// </summary>
    void Maximizar_Click(object sender, RoutedEventArgs e) =>
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal : WindowState.Maximized;

    void Fechar_Click(object sender, RoutedEventArgs e) => Close();
}
