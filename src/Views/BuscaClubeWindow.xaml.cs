/*
 * Club picker dialog that opens with up to 15 suggestions for the folder's country and name and
 * re-filters as the user types. Escolhido is set only by OK or a double-click on a selected
 * result, so callers read it after ShowDialog returns true.
 */
using KitConverter.Services;
using Loc = FmKits.Localizacao.Loc;
using System.Windows;
using System.Windows.Input;

namespace KitConverter.Views;

// Escolha do clube: abre com as sugestões para a pasta; busca livre por nome ou pelo ID exato.
public partial class BuscaClubeWindow : Window
{
    private readonly Clubes _clubes;
    private readonly List<Sugestao> _sugestoes;

    public ClubeFm? Escolhido { get; private set; }

    public BuscaClubeWindow(Window dono, Clubes clubes, string pais, string nomePasta)
    {
        InitializeComponent();
        Owner = dono;
        _clubes = clubes;
        Origem.Text = Loc.T("busca.origem", pais, nomePasta);
        // Kept so that clearing the search restores these suggestions without querying again.
        _sugestoes = clubes.Sugerir(pais, nomePasta, 15);
        Resultados.ItemsSource = _sugestoes;
        if (_sugestoes.Count > 0) Resultados.SelectedIndex = 0;
        Loaded += (_, _) => Busca.Focus();
    }

    private void Busca_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        var termo = Busca.Text.Trim();
        List<Sugestao> r;
        // An all-digit term matching an ID shows that club alone with score 1.0. A digit term with
        // no ID match, such as "12", falls through to name search. One character gives an empty
        // list, and two or more ask Buscar for up to 60 results.
        if (termo.Length == 0) r = _sugestoes;
        else if (termo.All(char.IsDigit) && _clubes.PorId(termo) is { } porId) r = [new Sugestao(porId, 1.0)];
        else r = termo.Length < 2 ? [] : _clubes.Buscar(termo, 60);
        Resultados.ItemsSource = r;
        if (r.Count > 0) Resultados.SelectedIndex = 0;
    }

    // setas movem a seleção sem sair da busca
    private void Busca_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled in the preview event so the TextBox never consumes the arrows. The bounds keep
        // the index in range, and other keys return before Handled, so typing is unaffected.
        if (e.Key == Key.Down && Resultados.SelectedIndex < Resultados.Items.Count - 1) Resultados.SelectedIndex++;
        else if (e.Key == Key.Up && Resultados.SelectedIndex > 0) Resultados.SelectedIndex--;
        else return;
        e.Handled = true;
        Resultados.ScrollIntoView(Resultados.SelectedItem);
    }

    private void Resultados_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Ok_Click(sender, e);

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected, OK does nothing and the dialog stays open.
        if (Resultados.SelectedItem is not Sugestao s) return;
        Escolhido = s.Clube;
        DialogResult = true;
    }

    private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
