using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Localizacao = FmKits.Localizacao;
using KitConverter.Services;

namespace KitConverter.Views;

/// <summary>
/// Prévias das golas para o kit aberto: cada miniatura é o kit inteiro com
/// aquela gola, e o jogador escolhe pela imagem. As miniaturas aparecem à
/// medida que ficam prontas.
/// </summary>
public partial class GolaWindow : Window
{
    /// <summary>
    /// Set only when a thumbnail is clicked; stays null on cancel or when the dialog is closed
    /// without a choice.
    /// </summary>
    public int? Escolhida { get; private set; }

    private readonly ObservableCollection<OpcaoGola> _golas = [];
    /// <summary>
    /// Set by Closed so the drawing loop, which resumes after each await, stops touching a window
    /// nobody sees.
    /// </summary>
    private bool _fechada;

    public GolaWindow(Window? dono, string arquivo, int? atual)
    {
        InitializeComponent();
        Owner = dono;
        Origem.Text = Path.GetFileName(arquivo);
        ListaGolas.ItemsSource = _golas;

        foreach (int modelo in GolaModelo.Modelos)
            _golas.Add(new OpcaoGola(modelo) { Selecionada = modelo == atual });

        Closed += (_, _) => _fechada = true;
        // Drawing starts on Loaded, not in the constructor, so the dialog appears first and the
        // thumbnails fill in while it is open.
        Loaded += async (_, _) => await DesenharAsync(arquivo);
    }

    private async Task DesenharAsync(string arquivo)
    {
        GolasStatus.Text = Localizacao.Loc.T("lote.convertendo");
        ResultadoConversao resultado;
        try
        {
            // Abrir e converter o kit fora da interface.
            resultado = await Task.Run(() => Conversor.Converter(Kits.AbrirTextura(arquivo), new OpcoesConversao()));
        }
        catch (Exception exErro) when (exErro is IOException or InvalidDataException or NotSupportedException
                                    || exErro is UnauthorizedAccessException or ArgumentException)
        {
            GolasStatus.Text = Localizacao.Loc.T("ind.erroAbrir");
            return;
        }

        // Miniaturas desenhadas em paralelo, em fatias de doze; cada fatia aparece
        // assim que fica pronta.
        int feitas = 0;
        foreach (OpcaoGola[] lote in _golas.Chunk(12))
        {
            (OpcaoGola cartao, ImageSource previa)[] dez = await Task.WhenAll(
                lote.Select(g => Task.Run(() => (g, (ImageSource)Conversor.PreviaGola(resultado, g.Numero).ParaBitmap()))));

            // Checked after every batch, so at most one batch of twelve is drawn in vain once the
            // window closes.
            if (_fechada) return; // a janela fechou enquanto desenhava: ninguém mais vê

            foreach ((OpcaoGola cartao, ImageSource previa) in dez)
                cartao.Imagem = previa;

            feitas += dez.Length;
            // With the 12-per-batch loop, 30 styles read 12 of 30, then 24 of 30, then the final
            // count.
            GolasStatus.Text = feitas < _golas.Count
                ? Localizacao.Loc.T("ind.desenhandoGolas", feitas, _golas.Count)
                : Localizacao.Loc.T("ind.golas", _golas.Count);
        }
    }

    private void EscolherGola_Click(object sender, RoutedEventArgs e)
    {
        // Tag holds the bound OpcaoGola from the template; any other sender is ignored rather than
        // closing the dialog.
        if (sender is not FrameworkElement botao || botao.Tag is not OpcaoGola golaEscolhida)
            return;
        Escolhida = golaEscolhida.Numero;
        // Setting DialogResult closes a dialog shown with ShowDialog, so Escolhida must be set
        // before it.
        DialogResult = true;
    }

    private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
