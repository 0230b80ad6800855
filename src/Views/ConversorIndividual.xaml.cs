/*
 * Runs the single-kit conversion screen. A texture arrives by dialog, folder or file drop, is
 * shown downscaled on the left, is converted on a worker thread with the current profile and
 * options, and the final image is shown on the right with collar previews and an optional 3D view.
 * Opening also reads the surrounding folders to work out the kit code, the collar (from the
 * folder's .cfg) and the club, which together give the output file name. Any change of collar,
 * banner option, banner image or profile runs ConverterAsync again, and a version counter lets
 * only the newest run publish its result. Club matching only happens after Iniciar has supplied
 * the club list.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using FmKits.Localizacao;
using KitConverter.Services;
using Microsoft.Win32;

namespace KitConverter.Views;

/// O conversor de um kit só.
public partial class ConversorIndividual : UserControl
{
    private static Configuracao Config => Configuracao.Atual;
    /// <summary>
    /// Captures a trailing code made of p or g plus digits, ignoring case. For example, "home_P2"
    /// yields "P2", which LerPasta lowercases to "p2".
    /// </summary>
    private static readonly Regex CodigoKit = new(@"([pg]\d+)$", RegexOptions.IgnoreCase);

    private Services.Clubes _clubes;
    private string _arquivo;
    private Imagem _pes;
    private ResultadoConversao _resultado;
    private Imagem _final;
    private int? _golaConfig;              // gola do .cfg da pasta
    private bool _golaEscolhida;           // o usuário escolheu uma gola na mão?
    private readonly ObservableCollection<OpcaoGola> _golas = new();
    private readonly DispatcherTimer _atraso = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// Starts as a no-op so status calls made before Iniciar do not hit a null delegate.
    /// </summary>
    private Action<string> _status = _ => { };

    private ClubeFm _clube;                // o escolhido pela busca
    private string _paisPasta = "";
    private string _clubePasta = "";
    private int _gola = 1;
    private int _versao;                   // descarta resultados de conversões antigas
    private string _codigo = "p1";         // id do kit na pasta de origem (p1, g3...)

    private Imagem _assinatura;            // null = a faixa embutida

    public ConversorIndividual()
    {
        InitializeComponent();
        Loc.IdiomaMudou += TraduzirTextos;
        GolaAtualTexto.Text = Loc.T("ind.golaN", 1);
        ListaGolas.ItemsSource = _golas;
        AssinaturaSite.IsChecked = Config.AssinaturaSite;
        PastaSaida.Text = Config.Saida;

        // The timer stops itself before converting, so each tick starts exactly one conversion.
        _atraso.Tick += (_, _) => { _atraso.Stop(); _ = ConverterAsync(); };
        _assinatura = Config.ImagemAssinatura();
        MostrarAssinatura();

        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && Ampliada.Visibility == Visibility.Visible)
            { Ampliada.Visibility = Visibility.Collapsed; e.Handled = true; }
        };
        // The collar options are created once, one per model, and every conversion refills their
        // preview images.
        foreach (int n in GolaModelo.Modelos) _golas.Add(new OpcaoGola(n));

        // Sets the titles from the current profile; nothing is converted because no texture is
        // loaded yet.
        AtualizarPerfil();
    }

    /// <summary>O que o conversor precisa da janela principal.</summary>
    public void Iniciar(Clubes clubes, Action<string> status)
    {
        // Until this runs, _clubes is null and LerPasta skips club matching entirely.
        _clubes = clubes;
        _status = status;
    }

    /// <summary>O usuário pode ter mudado a assinatura nas configurações.</summary>
    public void Recarregar()
    {
        AssinaturaSite.IsChecked = Config.AssinaturaSite;
        PastaSaida.Text = Config.Saida;
        var nova = Config.ImagemAssinatura();
        // If a banner file is configured but its image did not load, the current banner is kept
        // instead of falling back to the built-in one. With no file configured, a null result
        // switches to the built-in banner.
        if (nova != null || Config.AssinaturaArquivo == null)
        {
            _assinatura = nova;
            MostrarAssinatura();
        }
        // The banner option or image may have changed in the batch tab: the kit shown and saved is
        // converted again with them.
        if (_pes != null) _ = ConverterAsync();
    }

    /// <summary>Origem e destino trocaram: títulos e nova conversão.</summary>
    public void AtualizarPerfil()
    {
        var p = Perfis.Atual;
        TituloOrigem.Text = Loc.T("ind.kitDe", p.Origem.ToUpperInvariant());
        TituloDestino.Text = Loc.T("ind.kitDe", p.Destino.ToUpperInvariant());
        // Reconverts only when a texture is already loaded.
        if (_pes != null) _ = ConverterAsync();
    }

    private void TraduzirTextos()
    {
        var p = Perfis.Atual;
        TituloOrigem.Text = Loc.T("ind.kitDe", p.Origem.ToUpperInvariant());
        TituloDestino.Text = Loc.T("ind.kitDe", p.Destino.ToUpperInvariant());
        // Refreshes the collar texts in the new language without starting a conversion.
        DefinirGola(_gola, converter: false);
        Botao3DTexto.Text = Loc.T(_3d == null ? "ind.ver3d" : "ind.esconder3d");
        if (_3d != null) _3d.ToolTip = Loc.T("ind.dica3d");
        // Only the last inline is retranslated; the first inline holds the icon glyph added in
        // Ver3D_Click.
        if (_dica3d?.Inlines.LastInline is Run dica) dica.Text = "  " + Loc.T("ind.clique3d");
        MostrarAssinatura();
        AtualizarNome();
    }

    private Window Dono => Window.GetWindow(this);

    // ------------------------------ abrir e salvar --------------------------

    private void Area_DragOver(object sender, DragEventArgs e)
    {
        // Offers a copy only for file drops. Marking the event handled keeps other handlers from
        // changing the effect.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Area_Drop(object sender, DragEventArgs e)
    {
        // Only the first dropped item is opened.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] itens && itens.Length > 0)
            AbrirAsync(itens[0]);
    }

    private void Vazio_Click(object sender, RoutedEventArgs e) => Abrir_Click(sender, e);

    private void Abrir_Click(object sender, RoutedEventArgs e)
    {
        // Profiles that read FM26 use a fixed PNG dialog; all other profiles use a localized title
        // and filter.
        var caixa = Perfis.Atual.DeFm26
            ? new OpenFileDialog { Title = "FM26 kit texture", Filter = "FM26 kit (*.png)|*.png|All files|*.*" }
            : new OpenFileDialog
            {
                Title = Loc.T("ind.tituloPes"),
                Filter = Loc.T("ind.filtroPes"),
            };
        if (caixa.ShowDialog(Dono) == true) _ = AbrirAsync(caixa.FileName);
    }

    /// Pasta? Usa o kit do clube que está dentro dela (ou avisa se não houver nenhum).
    /// Arquivo? Abre direto.
    public async Task AbrirAsync(string caminho)
    {
        if (Directory.Exists(caminho))
        {
            // Lists the kits of the folder's parent, which is taken as the club folder, and keeps
            // the kit whose file sits directly in the dropped folder. For example, dropping
            // ".../Club/p1" lists the kits of ".../Club" and picks the one inside p1.
            var kit = KitPes.DoClube(Path.GetDirectoryName(caminho))
                          .FirstOrDefault(k => string.Equals(Path.GetDirectoryName(k.Arquivo), caminho,
                                                             StringComparison.OrdinalIgnoreCase));
            if (kit == null)
            {
                CaixaWindow.Aviso(Dono, Loc.T("ind.semKitPasta"), Loc.T("ind.semKitPastaTexto"));
                return;
            }
            caminho = kit.Arquivo;
        }
        // A path that is still not an existing file is dropped silently.
        if (!File.Exists(caminho)) return;

        _status(Loc.T("ind.abrindo", Path.GetFileName(caminho)));
        try
        {
            // Decoding runs off the UI thread.
            var pes = await Task.Run(() => Kits.AbrirTextura(caminho));
            // Both fields are set before LerPasta and ConverterAsync, because those read them.
            _pes = pes; _arquivo = caminho;
            PreviaPes.Source = await Task.Run(() =>
            {
                // na tela não precisa de 4096; o original continua intacto em _pes
                var mostra = pes.Largura > 1024 ? pes.Redimensionar(1024, 1024) : pes.Copia();
                // Sets every fourth byte from index 3, the alpha byte of each 4-byte pixel, to 255
                // so the preview shows no transparency. Only the copy changes.
                for (int i = 3; i < mostra.Px.Length; i += 4) mostra.Px[i] = 255;
                return mostra.ParaBitmap();
            });
            Vazio.Visibility = Visibility.Collapsed;
            NomeArquivo.Text = Path.GetFileName(caminho);
            // LerPasta sets the collar without converting; the single conversion happens on the
            // next line.
            LerPasta(caminho);
            await ConverterAsync();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
                                       or NotSupportedException or UnauthorizedAccessException
                                       or ArgumentException)
        {
            LogService.Registrar($"Could not open {caminho}: {ex}");
            CaixaWindow.Aviso(Dono, Loc.T("ind.erroAbrir"), ex.Message);
            _status(Loc.T("ind.erroAbrir"));
        }
    }

    /// O código do kit vem da pasta do kit ou do fim do nome ('p1', 'g3'); a gola, do '.cfg' da pasta.
    /// O clube vem do nome da pasta do clube.
    private void LerPasta(string arquivo)
    {
        string pasta = Path.GetDirectoryName(arquivo);
        string nome = Path.GetFileNameWithoutExtension(arquivo);
        // Picks the kit code in this order: the kit folder's name, then a trailing p/g code in the
        // file name, then "p1". For example, ".../Club/G2/x.png" gives "g2", and a loose
        // "home_p3.png" gives "p3".
        _codigo = (KitPes.EhPastaDeKit(pasta)
                       ? Path.GetFileName(pasta).ToLowerInvariant()
                       : CodigoKit.Match(nome) is { Success: true } g ? g.Groups[1].Value.ToLowerInvariant()
                       : null) ?? "p1";
        _golaConfig = KitPes.EhPastaDeKit(pasta) ? KitPes.GolaDaPasta(pasta) : null;
        // Clears the manual flag so the collar origin text describes the newly opened file.
        _golaEscolhida = false;
        DefinirGola(_golaConfig ?? 1, converter: false);   // converter vem logo depois

        // Cleared first so a club from the previous file cannot remain.
        _clube = null;
        // pasta do clube / pasta do kit
        var clube = KitPes.EhPastaDeKit(pasta) ? Path.GetDirectoryName(pasta) : null;
        if (clube != null && _clubes != null)
        {
            _clubePasta = Path.GetFileName(clube);
            _paisPasta = Path.GetFileName(Path.GetDirectoryName(clube) ?? "") ?? "";
            _clube = _clubes.Escolha(_paisPasta, _clubePasta);
            if (_clube == null)
            {
                // Falls back to the top three fuzzy suggestions, accepted only if the best score
                // is at least 0.8. Among suggestions within 0.2 of the best, the one with the
                // lowest Ordem wins. For example, with scores 0.9, 0.75 and 0.6 the cut-off is
                // 0.7, so the first two compete on Ordem.
                var s = _clubes.Sugerir(_paisPasta, _clubePasta, 3);
                if (s?.Count > 0 && s[0].Nota >= 0.8)
                    _clube = s.Where(x => x.Nota >= s[0].Nota - 0.2).MinBy(x => x.Clube.Ordem).Clube;
            }
        }
        else
        {
            // Also reached before Iniciar. The base file name is kept as the club folder name and
            // no club is chosen, so the output name stays unknown.
            _clubePasta = nome;
            _paisPasta = "";
        }
        AtualizarNome();
    }

    /// <summary>
    /// Takes a snapshot of the options at call time. Later UI changes do not reach a conversion
    /// that is already running.
    /// </summary>
    private OpcoesConversao Opcoes() => new()
    {
        AssinaturaSite = AssinaturaSite.IsChecked == true,
        ImagemAssinatura = _assinatura,
        Gola = _gola,
        GolaPolo = KitPes.GolasPolo.Contains(_gola),
    };

    private async Task ConverterAsync()
    {
        if (_pes == null) return;
        // The texture, options and profile are captured before the first await, so a newer run
        // cannot alter what this run uses.
        int versao = ++_versao;
        var pes = _pes;
        var op = Opcoes();
        Ocupado.Visibility = Visibility.Visible;
        var perfil = Perfis.Atual;
        // When the source is FM26 nothing is converted: the texture itself fills every image slot,
        // and the two remaining fields are left at their defaults.
        var r = await Task.Run(() => perfil.DeFm26 ? new ResultadoConversao(pes, default, default, pes, pes)
                                                   : Conversor.Converter(pes, op));
        // The profile's Final step turns the converted kit into the image that is shown and saved.
        var final = await Task.Run(() => perfil.Final(r.Kit));
        if (versao != _versao) return;             // chegou outra, mais nova

        // Only the newest run gets here, so the preview and the saved image always match the
        // latest request.
        _resultado = r; _final = final;
        PreviaFm.Source = final.ParaBitmap();
        Atualizar3D();
        Ocupado.Visibility = Visibility.Collapsed;
        BotaoSalvarComo.IsEnabled = Botao3D.IsEnabled = BotaoSalvar.IsEnabled = true;
        // Collar choice is disabled for FM26, which has no collar previews.
        BotaoGola.IsEnabled = !perfil.DeFm26;
        AtualizarNome();

        LogService.Registrar($"Converted {_arquivo} ({Perfis.Atual.Nome})");
        _status(Loc.T("ind.convertido", Path.GetFileName(_arquivo), Perfis.Atual.Nome));
        if (perfil.DeFm26) return;   // no FM26 não há golas para pré-visualizar

        try
        {
            // Collar previews start only after the main result is visible. Passing the version
            // lets them stop when a newer conversion begins.
            await GerarPreviasGolasAsync(r, versao);
        }
        catch (Exception ex)   // the kit already converted; a broken preview is no excuse
        {
            LogService.Registrar($"Collar previews failed for {_arquivo}: {ex}");
        }
    }

    /// <summary>Uma pré-visualização por gola, em lotes de 12.</summary>
    private async Task GerarPreviasGolasAsync(ResultadoConversao r, int versao)
    {
        int feitas = 0;
        // Renders in chunks of 12, with each chunk in parallel. With 30 models the progress reads
        // 12, then 24, and then the final count text.
        foreach (var lote in _golas.Chunk(12))
        {
            var imagens = await Task.WhenAll(lote.Select(g =>
                Task.Run(() => (g, (ImageSource)Conversor.PreviaGola(r, g.Numero).ParaBitmap()))));
            if (versao != _versao) return;         // conversão nova começou: pára antes de misturar
            foreach (var (g, img) in imagens) g.Imagem = img;
            feitas += lote.Length;
            GolasStatus.Text = feitas == _golas.Count ? Loc.T("ind.golas", _golas.Count) : Loc.T("ind.desenhandoGolas", feitas, _golas.Count);
            // The collar button's picture appears once the preview for the selected collar
            // arrives.
            AtualizarBotaoGola();
        }
    }

    // ------------------------------ a gola ----------------------------------

    /// Atualiza o botão e, se já tem kit convertido, troca só a gola (sem refazer tudo).
    private void DefinirGola(int n, bool converter = true)
    {
        _gola = n;
        foreach (var g in _golas) g.Selecionada = g.Numero == n;
        GolaAtualTexto.Text = Loc.T("ind.golaN", n);
        // Shows where the collar came from. If it equals the .cfg collar, the config label is
        // used. If a .cfg collar exists but differs, the text names that collar. Collar 1 without
        // a .cfg and not picked by hand means no config; anything else counts as manual.
        GolaAtualOrigem.Text = n == _golaConfig ? Loc.T("ind.golaConfig")
                             : _golaConfig is int c ? Loc.T("ind.golaKitUsa", c)
                             : n == 1 && !_golaEscolhida ? Loc.T("ind.golaSemConfig")
                             : Loc.T("ind.golaManual");
        AtualizarBotaoGola();
        // Stops here if nothing has been converted yet, or if the caller converts right
        // afterwards.
        if (!converter || _resultado is null) return;
        // A conversion still running read its options before this choice: a new one takes the
        // collar, since swapping it on the stale result would be overwritten by the running one.
        if (Ocupado.Visibility == Visibility.Visible) { _ = ConverterAsync(); return; }

        // Swaps only the collar on the existing result. A record copy replaces Kit, and the final
        // image and 3D view are rebuilt from it.
        var novo = Conversor.TrocarGola(_resultado, n, KitPes.GolasPolo.Contains(n));
        _resultado = _resultado with { Kit = novo };
        _final = Perfis.Atual.Final(novo);
        PreviaFm.Source = _final.ParaBitmap();
        Atualizar3D();
    }

    // ------------------------------ 3D --------------------------------------

    /// Abre/fecha a prévia 3D dentro da caixa do bloco, no lugar do aviso.
    private Visualizador3D _3d;
    private TextBlock _dica3d;

    private void Ver3D_Click(object sender, RoutedEventArgs e)
    {
        // Turning the view off drops the viewer and puts the notice back in the box.
        if (_3d != null)
        {
            _3d = null;
            Caixa3D.Child = Aviso3D;
            Botao3DTexto.Text = Loc.T("ind.ver3d");
            return;
        }
        try { _3d = new Visualizador3D(); }
        catch (Exception ex)            // renderer can fail; the preview must not
        {
            LogService.Registrar($"3D preview failed: {ex}");
            _status(Loc.T("ind.erro3d", ex.Message));
            return;
        }
        // A click on the small viewer opens the large window.
        _3d.Clicado += Expandir3D;
        _3d.ToolTip = Loc.T("ind.dica3d");

        _dica3d = new TextBlock
        {
            FontSize = 11,
            Foreground = (Brush)FindResource("AppTextSecondary"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 6),
            IsHitTestVisible = false,
        };
        // The first run holds the icon and the second holds the text, the order TraduzirTextos
        // relies on.
        _dica3d.Inlines.Add(new Run("\uE71E") { FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 10 });
        _dica3d.Inlines.Add(new Run("  " + Loc.T("ind.clique3d")));

        var caixa = new Grid();
        caixa.Children.Add(_3d);
        // The hint is added after the viewer, so it is drawn on top of it.
        caixa.Children.Add(_dica3d);
        Caixa3D.Child = caixa;

        Botao3DTexto.Text = Loc.T("ind.esconder3d");
        // Loads the current right-hand preview right away if one exists.
        Atualizar3D();
    }

    /// Janela com a prévia 3D em tamanho grande — a caixa pequena do bloco é só um aperitivo.
    private void Expandir3D()
    {
        var big = new Visualizador3D { ToolTip = Loc.T("ind.dica3dGrande") };
        big.DefinirTextura(PreviaFm.Source);
        // The window is 900 by 980 at most and never larger than the work area minus 40 px. On a
        // 1366 by 728 work area it opens at 900 by 688.
        var area = SystemParameters.WorkArea;
        var janela = new Window
        {
            Title = Loc.T("ind.janela3d"),
            Owner = Window.GetWindow(this),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Width = Math.Min(900, area.Width - 40),
            Height = Math.Min(980, area.Height - 40),
            Background = (Brush)FindResource("AppBg"),
            Content = big,
            ShowInTaskbar = false,
        };
        janela.KeyDown += (_, e) => { if (e.Key == Key.Escape) janela.Close(); };
        // Modal, so the window's Escape handler closes it before control returns.
        janela.ShowDialog();
    }

    /// <summary>
    /// Does nothing while the 3D view is hidden.
    /// </summary>
    private void Atualizar3D() => _3d?.DefinirTextura(PreviaFm.Source);

    private void AtualizarBotaoGola()
    {
        // Stays null until the preview for the current collar has been rendered.
        GolaAtualImagem.Source = _golas.FirstOrDefault(g => g.Numero == _gola)?.Imagem;
    }

    private void BotaoGola_Click(object sender, RoutedEventArgs e) => PopupGolas.IsOpen = true;

    private void EscolherGola_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: OpcaoGola g })
        {
            PopupGolas.IsOpen = false;
            _golaEscolhida = true;     // o kit pode trazer outra gola no .cfg; o usuário manda aqui
            DefinirGola(g.Numero);
        }
    }

    // ------------------------------ faixa do site ---------------------------

    private void Opcao_Click(object sender, RoutedEventArgs e)
    {
        // Saved at once, so the batch tab and later sessions see the same option.
        Config.AssinaturaSite = AssinaturaSite.IsChecked == true;
        Config.Salvar();
        _ = ConverterAsync();
    }

    /// Nome do kit convertido. Null ainda sem clube escolhido e sem como adivinhar.
    private string NomeDoArquivo() => _clube == null ? null
        : new KitPes { Codigo = _codigo, Arquivo = "" }.NomeSaida(_clube.Id);

    private void AtualizarNome()
    {
        if (NomeSaida == null) return;                 // ainda não montou a tela
        // Shows the output name when a club is known. Otherwise it shows a dash before any
        // conversion, or a no-club message after one.
        NomeSaida.Text = NomeDoArquivo() ?? (_resultado == null ? "—" : Loc.T("ind.semClube"));
    }

    /// Clicar num kit abre a imagem em tamanho real, para conferir os detalhes.
    private void Ampliar_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Image img || img.Source == null) return;   // ainda sem kit nesse lado
        AmpliadaImagem.Source = img.Source;
        // The title joins the side's heading with the name of that side's file.
        AmpliadaTitulo.Text = (img == PreviaPes)
            ? $"{TituloOrigem.Text}  ·  {NomeArquivo.Text}"
            : $"{TituloDestino.Text}  ·  {NomeSaida.Text}";
        Ampliada.Visibility = Visibility.Visible;
        // Focuses the control so the PreviewKeyDown handler can close the overlay on Escape.
        Focus();
    }

    private void FecharAmpliada_Click(object sender, RoutedEventArgs e)
        => Ampliada.Visibility = Visibility.Collapsed;

    private void MostrarAssinatura()
    {
        // With no custom image, the built-in banner is what gets displayed.
        var img = _assinatura ?? Conversor.FaixaPadrao;
        AssinaturaImagem.Source = img.ParaBitmap();
        // The reset button appears only while a custom image is in use.
        BotaoAssinaturaPadrao.Visibility = _assinatura == null ? Visibility.Collapsed : Visibility.Visible;
        CaixaAssinatura.ToolTip = _assinatura == null
            ? Loc.T("ind.assinaturaSite")
            : Loc.T("ind.assinaturaArquivo", Path.GetFileName(Config.AssinaturaArquivo) ?? "", img.Largura, img.Altura);
    }

    private void EscolherAssinatura_Click(object sender, MouseButtonEventArgs e)
        => AbrirAssinatura_Click(sender, e);

    private void AbrirAssinatura_Click(object sender, RoutedEventArgs e)
    {
        var caixa = new OpenFileDialog { Title = Loc.T("ind.tituloAssinatura"), Filter = "Images (*.png;*.jpg)|*.png;*.jpg;*.jpeg" };
        if (caixa.ShowDialog(Dono) == true) DefinirAssinatura(caixa.FileName);
    }

    private void TrocarSaida_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = Loc.T("ind.tituloSaida"), InitialDirectory = Config.Saida };
        if (dlg.ShowDialog(Dono) != true) return;
        Config.Saida = dlg.FolderName;
        PastaSaida.Text = dlg.FolderName;
        Config.Salvar();
    }

    private void AbrirSaida_Click(object sender, RoutedEventArgs e)
    {
        // Creates the folder first, so the shell never opens a path that does not exist.
        Directory.CreateDirectory(Config.Saida);
        // Shell execution opens the folder in the default file manager.
        Process.Start(new ProcessStartInfo(Config.Saida) { UseShellExecute = true });
    }

    private void Assinatura_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;   // a imagem não é um arquivo de kit: não deixa subir pra janela
        if (e.Data.GetData(DataFormats.FileDrop) is string[] itens && itens.Length > 0)
            DefinirAssinatura(itens[0]);
    }

    /// Lê e valida a imagem e passa a usá-la na conversão.
    private void DefinirAssinatura(string arquivo)
    {
        Imagem nova;
        // Config.DefinirAssinatura reads and validates the file. On any of the listed errors a
        // warning is shown and the current banner stays.
        try { nova = Config.DefinirAssinatura(arquivo); }
        catch (Exception ex) when (ex is IOException or NotSupportedException
                                       or UnauthorizedAccessException or ArgumentException)
        {
            CaixaWindow.Aviso(Dono, Loc.T("ind.erroImagem"), ex.Message);
            return;
        }

        AssinaturaSite.IsChecked = true;       // escolher a imagem já a usa (e salva o flag)
        _assinatura = nova;
        MostrarAssinatura();
        // A size other than 280 by 56 only produces a status notice; the image is still used.
        if (nova.Largura != 280 || nova.Altura != 56)
            _status(Loc.T("ind.assinaturaAjuste", nova.Largura, nova.Altura));
        _ = ConverterAsync();
    }

    /// Volta a usar a faixa embutida.
    private void AssinaturaPadrao_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the stored file makes Recarregar and later sessions use the built-in banner
        // too.
        Config.AssinaturaArquivo = null;
        Config.Salvar();
        _assinatura = null;
        MostrarAssinatura();
        _ = ConverterAsync();
    }

    // ------------------------------ salvar ----------------------------------

    private void Salvar_Click(object sender, RoutedEventArgs e)
    {
        // Nothing can be saved before the first conversion.
        if (_resultado == null) return;
        string nome = NomeDoArquivo();
        // With no club there is no automatic name, so the user picks one in Save As.
        if (nome == null) { SalvarComo_Click(sender, e); return; }

        string destino = Path.Combine(Config.Saida, nome);
        // An existing file is replaced only after the user confirms.
        if (File.Exists(destino) && !CaixaWindow.Confirmar(Dono,
                Loc.T("ind.substituirTitulo"),
                Loc.T("ind.substituirTexto", nome, Config.Saida),
                Loc.T("ind.substituir")))
            return;
        Gravar(destino);
    }

    private void SalvarComo_Click(object sender, RoutedEventArgs e)
    {
        if (_resultado == null) return;
        // Makes sure the dialog's initial folder exists.
        Directory.CreateDirectory(Config.Saida);
        var dlg = new SaveFileDialog
        {
            Title = "Save FM kit",
            Filter = "PNG image (*.png)|*.png",
            InitialDirectory = Config.Saida,
            FileName = NomeDoArquivo() ?? Path.GetFileNameWithoutExtension(_arquivo) + "_3d.png",
        };
        if (dlg.ShowDialog(Dono) == true) Gravar(dlg.FileName);
    }

    private void Gravar(string destino)
    {
        try
        {
            // Creates the parent folder, then writes the profile's final image, or the converted
            // kit if there is no final image.
            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
            (_final ?? _resultado.Kit).SalvarPng(destino);
            LogService.Registrar("Saved " + destino);
            _status(Loc.T("ind.salvo", destino));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogService.Registrar($"Could not save: {ex}");
            CaixaWindow.Aviso(Dono, Loc.T("ind.erroSalvar"), ex.Message);
        }
    }
}
