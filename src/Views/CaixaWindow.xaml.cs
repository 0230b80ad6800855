/*
 * Modal message box with an optional Cancel button, shown through two static entry points that
 * build and display it.
 */
using FmKits.Localizacao;
using System.Windows;
using Loc = FmKits.Localizacao.Loc;

namespace KitConverter.Views;

// caixa própria, no lugar da MessageBox do Windows
public partial class CaixaWindow : Window
{
    private CaixaWindow(Window? dono, string titulo, string texto, string ok, bool confirmar)
    {
        InitializeComponent();
        // WPF throws if Owner is set to a window that has never been shown, so an owner that is
        // not visible is skipped.
        if (dono != null && dono.IsVisible) Owner = dono;
        Titulo.Text = titulo;
        Texto.Text = texto;
        BotaoOk.Content = ok;
        BotaoCancelar.Visibility = confirmar ? Visibility.Visible : Visibility.Collapsed;
    }

    public static void Aviso(Window? dono, string titulo, string texto)
        => new CaixaWindow(dono, titulo, texto, "OK", false).ShowDialog();

    public static bool Confirmar(Window? dono, string titulo, string texto, string? ok = null)
        => new CaixaWindow(dono, titulo, texto, ok ?? Loc.T("caixa.confirmar"), true).ShowDialog() == true;

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
