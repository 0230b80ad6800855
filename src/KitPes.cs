using System.IO;
using System.Text.RegularExpressions;
namespace KitConverter;

/// <summary>
/// Kit do PES/eFootball: uma pasta chamada <c>p1</c> a <c>p9</c> (titular,
/// reserva e demais) ou <c>g1</c> a <c>g5</c> (goleiro) dentro da pasta do clube.
/// </summary>
public sealed partial class KitPes
{
    /// <summary>
    /// Indexed by Numero - 1, so p1 is "home" and g2 is "away". Numbers above 10 fall back to "kit"
    /// plus the number.
    /// </summary>
    static readonly string[] Nomes =
        { "home", "away", "third", "fourth", "fifth", "sixth", "seventh", "eighth", "ninth", "tenth" };

    // números de gola que são polo; a configuração pode trocar a lista
    public static readonly int[] GolasPoloPadrao = { 5, 6, 7, 8, 9, 18, 20, 25, 26, 28, 29, 30, 36, 42, 51, 55, 58, 59, 63, 64, 66, 67, 73, 74, 76, 77, 78, 79, 80, 82, 83, 84, 89, 94, 95, 97, 106, 107, 108, 113, 115, 117, 118, 121 };
    /// <summary>
    /// This set is shared and can be changed at runtime. MainWindow replaces its contents from the
    /// configuration at startup, and Polo reads it on every call.
    /// </summary>
    public static readonly HashSet<int> GolasPolo = new(GolasPoloPadrao);
    /// <summary>
    /// Also accepts multi-digit folders such as p12. Those get a "kit12" type name.
    /// </summary>
    static readonly Regex PastaKit = new(@"^[pg]\d+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Códigos de kit na ordem: titular, reserva e demais, depois os de goleiro.
    /// </summary>
    public static readonly string[] Codigos = { "p1", "p2", "p3", "p4", "p5", "p6", "p7", "p8", "p9",
                                                "g1", "g2", "g3", "g4", "g5" };
    public static readonly string[] NomesCodigos = { "Home", "Away", "Third", "Fourth", "Fifth", "Sixth",
                                                     "Seventh", "Eighth", "Ninth", "GK home", "GK away",
                                                     "GK third", "GK fourth", "GK fifth" };

    /// <summary>
    /// The code must sit at the very end and follow the start of the name or a non-letter, so
    /// "clube_p2" yields p2 while "shop2" yields nothing. Only digits 1 to 9 match.
    /// </summary>
    static readonly Regex CodigoNoNome =
        new(@"(?:^|[^a-z])([pg][1-9])$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public required string Codigo { get; set; }         // p1..p9, g1..g5
    public required string Arquivo { get; init; }
    public int? Gola { get; set; }                      // de config.txt, quando existe

    public bool Polo => Gola is { } g && GolasPolo.Contains(g);
    public bool Goleiro => Codigo.StartsWith('g');
    /// <summary>
    /// Everything after the first letter, for example "g3" gives 3.
    /// </summary>
    public int Numero => int.Parse(Codigo[1..]);

    public string Tipo =>
        (Goleiro ? "gk_" : "") +
        (Numero - 1 < Nomes.Length ? Nomes[Numero - 1] : $"kit{Numero}");

    // nome do arquivo de saída: "u12" -> "u12_home_3d.png"
    public string NomeSaida(string id) => $"{id}_{Tipo}_3d.png";

    /// <summary>Preferir PNG quando o mesmo nível de textura existir nos dois formatos.</summary>
    public static bool PreferirPng { get; set; }

    public static List<KitPes> DoClube(string pastaClube)
    {
        var kits = new List<KitPes>();
        foreach (var sub in Directory.GetDirectories(pastaClube))
        {
            var codigo = Path.GetFileName(sub).ToLowerInvariant();
            // The name is lowercased before matching, so "P1" and "p1" are the same kit.
            if (!PastaKit.IsMatch(codigo)) continue;

            // textura do kit: uXpY prevalece sobre pX, depois a extensão
            // preferida, depois o maior arquivo
            var arquivo = Directory.GetFiles(sub)
                .Where(f => Path.GetExtension(f).ToLowerInvariant() is ".ftex" or ".png")
                .Where(f => Path.GetFileNameWithoutExtension(f)
                    .EndsWith(codigo, StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => Regex.IsMatch(Path.GetFileNameWithoutExtension(f), @"^u\d+[pg]\d+$",
                    RegexOptions.IgnoreCase) ? 0 : 1)
                .ThenBy(f => Path.GetExtension(f).Equals(PreferirPng ? ".png" : ".ftex",
                    StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenByDescending(f => new FileInfo(f).Length)
                .FirstOrDefault();
            // A kit folder with no matching texture is skipped rather than added without a file.
            if (arquivo is null) continue;

            kits.Add(new() { Codigo = codigo, Arquivo = arquivo, Gola = LerGola(sub) });
        }

        // Outfield kits come first because false sorts before true, then each group is ordered by
        // number.
        return kits.OrderBy(k => k.Goleiro)
                   .ThenBy(k => k.Numero)
                   .ToList();
    }

    // a pasta é de um clube quando tem ao menos um kit
    public static bool EhClube(string pasta) => DoClube(pasta).Count > 0;

    /// <summary>
    /// Sufixos de PNGs soltos que não são a textura do kit: costas, perna,
    /// faixa do nome e mapas auxiliares.
    /// </summary>
    static readonly Regex NaoKit = new(
        @"(_back|_leg|_name|_srm|_nrm|_nm|_mask|_3d|_alp|_spe|_rgm)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static List<KitPes> Soltos(string pasta, bool fm26 = false)
    {
        var gola = LerGola(pasta);
        var kits = new List<KitPes>();
        // Sorting ignores case so the order is the same on every run.
        foreach (var arquivo in Directory.GetFiles(pasta, "*.png").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            var nome = Path.GetFileNameWithoutExtension(arquivo);
            // In FM26 mode the auxiliary suffixes are not filtered out.
            if (!fm26 && NaoKit.IsMatch(nome)) continue;

            var tamanho = TamanhoPng(arquivo);
            // Files whose size cannot be read are skipped.
            if (tamanho is not { } d) continue;
            var (w, h) = d;
            if (w != h || w < 1024 || w > 4096) continue;   // só texturas quadradas de 1024 a 4096

            // o código sai do sufixo do nome (clube_p2 -> p2); sem sufixo, p1
            var m = CodigoNoNome.Match(nome);
            kits.Add(new()
            {
                Codigo = m.Success ? m.Groups[1].Value.ToLowerInvariant() : "p1",
                Arquivo = arquivo,
                Gola = fm26 ? 1 : gola,   // no FM26 a gola é sempre 1
            });
        }
        return kits;
    }

    /// <summary>
    /// Nome do arquivo sem o sufixo de código (<c>_p1</c>, <c>_g2</c>...),
    /// independente da caixa.
    /// </summary>
    public static string NomeSemCodigo(string arquivo)
    {
        var nome = Path.GetFileNameWithoutExtension(arquivo);
        var m = CodigoNoNome.Match(nome);
        // "Clube_P2.png" gives "Clube". Separators left at either end are trimmed.
        return (m.Success ? nome[..m.Groups[1].Index] : nome).Trim('-', ' ', '.', '_');
    }

    // a própria pasta que o usuário abriu é um kit (o pai já é o clube)
    public static bool EhPastaDeKit(string pasta) =>
        PastaKit.IsMatch(Path.GetFileName(pasta));

    /// <summary>A gola do config.txt do kit, para decidir o tipo da manga.</summary>
    public static int? GolaDaPasta(string pastaKit) => LerGola(pastaKit);

    // =====================================================================
    //  gola: lida da linha Collar= do config.txt do kit
    // =====================================================================

    static readonly Regex LinhaGola = new(@"^\s*Collar\s*=\s*(\d+)",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    static int? LerGola(string pastaKit)
    {
        var arquivo = Path.Combine(pastaKit, "config.txt");
        if (!File.Exists(arquivo)) return null;
        // Only the first Collar= line counts. A missing file or missing line gives null, which
        // means not polo.
        var m = LinhaGola.Match(File.ReadAllText(arquivo));
        return m.Success ? int.Parse(m.Groups[1].Value) : null;
    }
}
