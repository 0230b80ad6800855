/*
 * Bindable item for a collar picker that holds a fixed number, its display text, a localized
 * tooltip, an image and a selected flag; setting the image or the selection raises
 * PropertyChanged, and selection also announces Borda so the bound border switches between two
 * application brushes.
 */
using System.Windows;
using System.ComponentModel;
using FmKits.Localizacao;

namespace KitConverter.Views;

/// <summary>Uma opção do mostruário de golas (número + imagem + seleção).</summary>
public sealed class OpcaoGola : INotifyPropertyChanged
{
    private System.Windows.Media.ImageSource? _imagem;
    private bool _selecionada;

    public OpcaoGola(int numero) { Numero = numero; }

    public int Numero { get; }
    public string Texto => $"{Numero}";
    /// <summary>
    /// Tooltip picks a different localized key when the number is in KitPes.GolasPolo, passing the
    /// number to either text.
    /// </summary>
    public string Dica => KitPes.GolasPolo.Contains(Numero) ? Loc.T("ind.golaDicaPolo", Numero)
                                                            : Loc.T("ind.golaDica", Numero);

    public System.Windows.Media.ImageSource? Imagem { get => _imagem; set { _imagem = value; Avisar(); } }

    /// <summary>
    /// Borda is computed from Selecionada, so it must be announced here too; without it a bound
    /// border keeps its old brush.
    /// </summary>
    public bool Selecionada { get => _selecionada; set { _selecionada = value; Avisar(); Avisar(nameof(Borda)); } }

    /// <summary>
    /// Both brushes are looked up in the application resources on every read.
    /// </summary>
    public System.Windows.Media.Brush Borda => Selecionada
        ? (System.Windows.Media.Brush)Application.Current.Resources["AppAccent"]
        : (System.Windows.Media.Brush)Application.Current.Resources["AppBorder"];

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills p with the calling property's name, so Avisar() inside Imagem's
    /// setter reports "Imagem".
    /// </summary>
    private void Avisar([System.Runtime.CompilerServices.CallerMemberName] string? p = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
}
