/*
 * Models one row of the batch converter, with per-kit collar editing and colours for WPF binding.
 * Setting Kits on a LinhaClube builds a GolaKit for each kit that has no Gola, and each GolaKit
 * calls back into its row's GolaMudou so the row's subtitle, collar text and status dot refresh
 * together. Each row setter raises PropertyChanged for itself and for the derived properties that
 * read it; for example, Mapear also notifies Pronto and CorStatus. Cores supplies the frozen
 * brushes those derived properties return.
 */
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Media;
using FmKits.Localizacao;
using KitConverter.Services;

namespace KitConverter;

/// <summary>Uma linha do converter de lote: uma pasta de candidato = um clube, ou um arquivo solto.</summary>
public sealed class LinhaClube : INotifyPropertyChanged
{
    public required string Pais { get; init; }
    public required string NomePasta { get; init; }
    public required string Pasta { get; init; }

    private List<KitPes> _kits;
    public required List<KitPes> Kits
    {
        get => _kits;
        // GolasSemConfig is built only here, at init. A kit that later gets a collar stays in the
        // list and shows its number instead of dropping out.
        init { _kits = value; GolasSemConfig = value.Where(k => k.Gola == null).Select(k => new GolaKit(k, this)).ToList(); }
    }
    public List<GolaKit> GolasSemConfig { get; private set; } = new();

    /// <summary>
    /// The per-kit collar list appears only on folder rows, never on loose-file rows.
    /// </summary>
    public bool MostrarGolasClube => !Solto && GolasSemConfig.Count > 0;

    // qualquer kit da pasta sem gola decide a bolinha
    public bool TemGolaPendente => Kits.Any(k => k.Gola == null);

    // trocar a gola de um kit muda o subtítulo, o texto da gola e a cor da bolinha
    internal void GolaMudou()
    {
        Avisar(nameof(Subtitulo));
        Avisar(nameof(GolaTexto));
        Avisar(nameof(GolaCor));
        Avisar(nameof(CorStatus));   // bolinha pode passar de laranja (falta) para verde/vermelha
    }

    public bool Mapear { get => _mapear; set { _mapear = value; Avisar(); Avisar(nameof(Pronto)); Avisar(nameof(CorStatus)); } }
    private bool _mapear = true;

    /// <summary>
    /// Unmapped folder row "Flamengo" with Tipo "home" gives "Flamengo_home_3d.png". For a loose
    /// "camisa_3D.png", the regex drops a trailing "_3d" of any case, so the result is
    /// "camisa_3d.png" and the suffix is not doubled.
    /// </summary>
    public string NomeSaida(KitPes kit) => Mapear ? kit.NomeSaida(Clube.Id)
        : !Solto ? $"{NomePasta}_{kit.Tipo}_3d.png" : Regex.Replace(Path.GetFileNameWithoutExtension(kit.Arquivo), @"_3d$", "", RegexOptions.IgnoreCase) + "_3d.png";

    public bool Solto { get; init; }

    public ImageSource? Miniatura { get; init; }

    public string NomeArquivo { get; init; }

    // topo da linha: nome da pasta; arquivo solto: o nome do arquivo
    public string Titulo => Solto ? (NomeArquivo ?? NomePasta) : NomePasta;

    public int TipoIndice
    {
        // Gives -1 when the first kit's code is not in KitPes.Codigos. The setter ignores negative
        // values such as a cleared selection.
        get => Array.IndexOf(KitPes.Codigos, Kits[0].Codigo);
        set { if (value >= 0) { Kits[0].Codigo = KitPes.Codigos[value]; Avisar(); Avisar(nameof(Subtitulo)); } }
    }
    /// <summary>
    /// The row-level collar text and colour read only Kits[0], so Kits must be non-empty.
    /// </summary>
    public string GolaTexto => Kits[0].Gola is int g ? Loc.T("lote.golaN", g) : Loc.T("lote.escolherGola");
    public Brush GolaCor => Kits[0].Gola != null ? Cores.Secundario : Cores.Laranja;

    public void DefinirGola(int gola)
    {
        Kits[0].Gola = gola;
        // Kits[0] may also sit in GolasSemConfig, so every GolaKit is refreshed to show the new
        // number.
        foreach (var g in GolasSemConfig) g.Avisar(); // atualiza texto e cor dos kits pendentes
        GolaMudou();
    }

    public string Subtitulo => !Solto
        ? $"{Pais}  ·  {string.Join("  ", Kits.Select(k => k.Polo ? $"{k.Codigo} (polo)" : k.Codigo))}"
        : $"{Pais}  ·  PNG{(Kits[0].Polo ? "  ·  " + Loc.T("lote.golaPolo") : "")}";

    // null = faltou escolher (bolinha vermelha)
    public ClubeFm? Clube { get => _clube; set { _clube = value; Avisar(); Avisar(nameof(ClubeTexto)); Avisar(nameof(Pronto)); } }
    private ClubeFm? _clube;
    public string ClubeTexto => Clube != null ? $"{Clube.Nome}  ({Clube.Id})" : Loc.T("lote.escolherClube");
    public double Nota { get => _nota; set { _nota = value; Avisar(); Avisar(nameof(CorStatus)); } }
    private double _nota;

    /// <summary>
    /// Unmapped rows never need a club to be ready.
    /// </summary>
    public bool Pronto => !Mapear || Clube != null;
    public bool Marcado { get => _marcado; set { _marcado = value; Avisar(); } }
    private bool _marcado = true;

    public string Mensagem { get => _mensagem; set { _mensagem = value; Avisar(); } }
    private string _mensagem = "";
    public Brush CorMensagem { get => _corMensagem; set { _corMensagem = value; Avisar(); } }
    private Brush? _corMensagem;

    public List<Previa> Previas { get; private set; } = new();
    public void DefinirPrevias(List<Previa> previas) { Previas = previas; Avisar(nameof(Previas)); }

    // laranja = gola pendente ou confiança baixa; verde = sem mapeamento ou clube confiável;
    // vermelho = sem clube
    public Brush CorStatus => TemGolaPendente ? Cores.Laranja : !Mapear ? Cores.Verde
        : Clube == null ? Cores.Vermelho : Nota >= 0.95 ? Cores.Verde : Cores.Laranja;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// When called from a setter with no argument, CallerMemberName supplies that property's name.
    /// </summary>
    private void Avisar([System.Runtime.CompilerServices.CallerMemberName] string? p = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
}

// gola de um kit sem gola
public sealed class GolaKit(KitPes kit, LinhaClube linha) : INotifyPropertyChanged
{
    public KitPes Kit { get; } = kit;
    public LinhaClube Linha { get; } = linha;
    public string Texto => Kit.Gola is int g ? Loc.T("lote.kitGola", Kit.Codigo, g) : Loc.T("lote.kitEscolherGola", Kit.Codigo);
    public Brush Cor => Kit.Gola != null ? Cores.Secundario : Cores.Laranja;

    public void Definir(int gola)
    {
        // Sets the kit first so the text reads the new value, then refreshes this entry, then the
        // row's subtitle and dot.
        Kit.Gola = gola;
        Avisar();
        Linha.GolaMudou();
    }

    /// <summary>
    /// Public so the row can refresh these entries after DefinirGola.
    /// </summary>
    public void Avisar()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Texto)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Cor)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed record Previa(ImageSource? Imagem, string Caminho, string Tipo);

public static class Cores
{
    /// <summary>
    /// Parses a hex string with BrushConverter. A frozen brush is read-only and can be shared
    /// across threads and bindings.
    /// </summary>
    private static Brush Congelar(string hex)
    {
        var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        b.Freeze();   // cores fixas, reusadas
        return b;
    }
    public static readonly Brush Verde = Congelar("#4ADE80");
    public static readonly Brush Vermelho = Congelar("#F87171");
    public static readonly Brush Laranja = Congelar("#FBBF24");
    public static readonly Brush Secundario = Congelar("#A3A195");
}
