using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

using FmKits.Localizacao;

namespace KitConverter.Services;

/// <summary>
/// Banco de clubes FM consultado em memória (clubs-lite.json.gz incorporado ao assembly e
/// descomprimido ao carregar) e as escolhas do usuário, persistidas em disco.
/// </summary>
public sealed class Clubes
{
    public List<ClubeFm> Todos { get; private set; } = [];
    private Dictionary<string, ClubeFm> _porId = [];
    private Dictionary<string, string> _escolhas = [];

    /// <summary>Pasta das escolhas do usuário, persistidas: "pais/clube normalizado" → id FM.</summary>
    private static readonly string Pasta = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KitConverter");

    private static readonly string ArquivoEscolhas = Path.Combine(Pasta, "escolhas.json");

    public ClubeFm? PorId(string id) => _porId.GetValueOrDefault(id);

    /// <summary>Carrega clubs-lite.json.gz (incorporado no .csproj) em uma thread de fundo.</summary>
    public async Task<string> CarregarAsync()
    {
        (Todos, _porId, _paises) = await Task.Run(() =>
        {
            using Stream raw = typeof(Clubes).Assembly.GetManifestResourceStream("clubs-lite.json.gz")
                ?? throw new FileNotFoundException("clubs-lite.json.gz");
            using var gz = new GZipStream(raw, CompressionMode.Decompress);
            using var reader = new StreamReader(gz, Encoding.UTF8);
            // Filtra na leitura: femininos e de base ficam fora do catálogo, do mapa por id e dos
            // países. Como geravam os mesmos tokens de busca que o time principal, disputariam
            // as mesmas sugestões.
            var todos = Ler(reader.ReadToEnd()).Where(c => !FemininoOuBase(c)).ToList();
            // Country names are stored normalized, the same way EhPais looks them up, and empty
            // names are left out.
            return (todos, todos.ToDictionary(c => c.Id), todos.Select(c => Normalizar(c.Pais)).Where(p => p != "").ToHashSet());
        });
        // A missing file yields no saved picks, and a file holding JSON null yields an empty map.
        _escolhas = File.Exists(ArquivoEscolhas)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(await File.ReadAllTextAsync(ArquivoEscolhas)) ?? []
            : [];
        return Loc.T("main.clubes", Todos.Count.ToString("N0", Loc.Cultura));
    }

    /// <summary>
    /// Lê o JSON leve: listas "paises" e "ligas" e o objeto "clubes", em que cada id aponta para
    /// [nome, índice do país, índice da liga]. A ordem de leitura vira a ordem do clube.
    /// </summary>
    private static List<ClubeFm> Ler(string json)
    {
        using var doc = JsonDocument.Parse(json);
        JsonElement raiz = doc.RootElement;
        string[] paises = raiz.GetProperty("paises").EnumerateArray().Select(e => e.GetString() ?? "").ToArray();
        string[] ligas = raiz.GetProperty("ligas").EnumerateArray().Select(e => e.GetString() ?? "").ToArray();
        var clubes = new List<ClubeFm>();
        int ordem = 0;
        foreach (JsonProperty prop in raiz.GetProperty("clubes").EnumerateObject())
        {
            JsonElement v = prop.Value;
            // Entries that are not arrays of at least three items are skipped, and ordem only
            // advances for clubs that were added.
            if (v.ValueKind != JsonValueKind.Array || v.GetArrayLength() < 3) continue;
            int iPais = v[1].GetInt32();
            int iLiga = v[2].GetInt32();
            clubes.Add(new ClubeFm(prop.Name, v[0].GetString() ?? "",
                iPais >= 0 && iPais < paises.Length ? paises[iPais] : "",
                iLiga >= 0 && iLiga < ligas.Length ? ligas[iLiga] : "",
                ordem++));
        }
        return clubes;
    }

    /// <summary>Palavras genéricas que não contam como tokens na comparação de nomes.</summary>
    private static readonly HashSet<string> Ignorar = new()
    {
        "fc", "cf", "sc", "ac", "cd", "ca", "club", "clube", "clubo", "futbol", "football",
        "futebol", "calcio", "sport", "sporting", "de", "del", "da", "do", "la", "el", "the",
        "afc", "cfc", "fk", "sk", "if", "bk", "ssd", "sd", "ud",
    };

    /// <summary>
    /// Marcas de feminino e base (filtradas do catálogo inteiro) e de reserva (só penalizadas na
    /// comparação). Cada marca é comparada por palavra, não em qualquer posição do nome.
    /// </summary>
    private static readonly string[] MarcasFemininoBase =
        ["fem", "frauen", "women", "womens", "ladies", "damen", "dames", "femenin", "feminin",
         "girls", "sub", "u17", "u18", "u19", "u20", "u21", "u23", "junior", "jugend", "juvenil",
         "primavera", "youth"];
    private static readonly string[] MarcasReserva = ["reserva", "reservas", "reserve", "reserves", "ii"];

    /// <summary>
    /// Short marks such as "ii" or "sub" must match a whole word, while marks of 4 or more letters
    /// also match as a prefix, so "femenino" is caught by "femenin".
    /// </summary>
    private static bool Tem(string norm, string[] marcas) =>
        norm.Split(' ').Any(p => marcas.Any(m => p == m || (m.Length >= 4 && p.StartsWith(m))));

    private static bool FemininoOuBase(ClubeFm c) =>
        Tem(Normalizar(c.Liga), MarcasFemininoBase) || Tem(Normalizar(c.Nome), MarcasFemininoBase);

    /// <summary>País presente no catálogo de clubes (é o critério para "este nome é uma federação").</summary>
    public bool EhPais(string nome) => _paises.Contains(Normalizar(nome));
    private HashSet<string> _paises = [];

    /// <summary>Escolha salva para este clube real (se o usuário já tiver escolhido antes).</summary>
    public ClubeFm? Escolha(string pais, string clube) =>
        _escolhas.TryGetValue(Chave(pais, clube), out var id) ? PorId(id) : null;

    public void Salvar(string pais, string clube, ClubeFm escolhido)
    {
        // The map is kept under the normalized key, so picks saved with different accents or
        // punctuation for the same club share one entry.
        _escolhas[Chave(pais, clube)] = escolhido.Id;
        Directory.CreateDirectory(Pasta);
        // The whole map is rewritten on every pick.
        File.WriteAllText(ArquivoEscolhas,
            JsonSerializer.Serialize(_escolhas, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static string Chave(string pais, string clube) => Normalizar(pais) + "/" + Normalizar(clube);

    /// <summary>
    /// Sugestões para um clube real: clubes do mesmo país com semelhança por palavras e letras.
    /// </summary>
    public List<Sugestao> Sugerir(string pais, string nome, int max = 8)
    {
        string np = Normalizar(pais);
        var doPais = Todos.Where(c => Normalizar(c.Pais) == np).ToList();
        // With no club from that country, the whole catalogue is searched instead of returning
        // nothing.
        var lista = doPais.Count > 0 ? doPais : Todos;
        return Pontuar(lista, nome, max);
    }

    public List<Sugestao> Buscar(string texto, int max = 60) =>
        string.IsNullOrWhiteSpace(texto) ? [] : Pontuar(Todos, texto, max);

    private List<Sugestao> Pontuar(List<ClubeFm> lista, string nome, int max)
    {
        // O nome normalizado e seus tokens são constantes durante a varredura: calcular aqui,
        // uma vez, para todos os clubes da lista e para cada tecla da busca.
        string alvo = Normalizar(nome);
        HashSet<string> tokensAlvo = Tokens(alvo);
        var pontuados = lista.Select(c => new Sugestao(c, Nota(alvo, tokensAlvo, c)))
            .Where(s => s.Nota > 0.35).OrderByDescending(s => s.Nota).ThenBy(s => s.Clube.Ordem);
        return pontuados.Take(max).ToList();
    }

    /// <summary>Nome normalizado e seus tokens, para não refazer a substituição Unicode a cada tecla.</summary>
    private readonly System.Collections.Generic.Dictionary<string, (string norm, HashSet<string> tok)> _cacheNome = new();

    private double Nota(string alvo, HashSet<string> tokensAlvo, ClubeFm c)
    {
        // The cache is keyed by the raw club name and grows with every distinct name scored; it
        // lives as long as this instance.
        if (!_cacheNome.TryGetValue(c.Nome, out var cache))
        {
            string n = Normalizar(c.Nome);
            _cacheNome[c.Nome] = cache = (n, Tokens(n));
        }
        var (nome, tokensClube) = cache;
        if (nome == alvo) return 1;
        int inter = tokensAlvo.Count(tokensClube.Contains);
        int uniao = tokensAlvo.Count + tokensClube.Count - inter;
        double jacardTokens = uniao == 0 ? 0 : (double)inter / uniao;
        // Sorting the tokens before joining makes the letter comparison ignore word order, so
        // "Nicosia Omonia" and "Omonia Nicosia" score 1.
        double semelhancaChars = Semelhanca(string.Concat(tokensAlvo.Order()), string.Concat(tokensClube.Order()));
        // Nome do FM contido no real ("Omonia Nicosia" em "AC Omonia Nicosia") conta como forte.
        double contem = nome.Length > 3 && (alvo.Contains(nome) || nome.Contains(alvo)) ? 0.85 : 0;
        // The letter score is capped at 0.95 of itself, so only an exact normalized match
        // (returned as 1 earlier) or a full token overlap reaches 1.
        double nota = Math.Max(Math.Max(jacardTokens, semelhancaChars * 0.95), contem);
        // Divisão B/reserva: o time principal tem prioridade na mesma divisão.
        if (Tem(Normalizar(c.Liga), MarcasReserva) || Tem(nome, MarcasReserva))
            nota -= 0.3;
        return nota;
    }

    /// <summary>Minúsculas, sem acentos/pontuação, espaço único.</summary>
    public static string Normalizar(string s)
    {
        string d = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (char c in d)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
        // Letters are lowercased, other characters become spaces and runs of spaces collapse: "São
        // Paulo F.C." becomes "sao paulo f c".
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    private static HashSet<string> Tokens(string norm)
    {
        var t = norm.Split(' ').Where(p => !Ignorar.Contains(p)).ToHashSet();
        // If every word is a generic one, the full word set is used instead, so a name like "FC"
        // still has tokens and the union is never empty.
        return t.Count > 0 ? t : norm.Split(' ').ToHashSet(); // nome só "FC": mantém
    }

    private static double Semelhanca(string a, string b)
    {
        if (a.Length == 0 || b.Length == 0) return 0;
        var prev = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) prev[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            int diag = prev[0];
            prev[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int tmp = prev[j];
                prev[j] = Math.Min(Math.Min(prev[j] + 1, prev[j - 1] + 1),
                    diag + (a[i - 1] == b[j - 1] ? 0 : 1));
                diag = tmp;
            }
        }
        // Levenshtein distance scaled by the longer string: "benfica" against "benfika" is 1 edit
        // in 7 letters, giving 1 - 1/7 ≈ 0.857.
        return 1 - (double)prev[b.Length] / Math.Max(a.Length, b.Length);
    }
}
