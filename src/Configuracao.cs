using System.IO;
using System.Text.Json;
using KitConverter.Services;

namespace KitConverter;

// Preferências salvas entre execuções
public sealed class Configuracao
{
    public const string FiltroAssinatura = "Images (*.png;*.jpg)|*.png;*.jpg;*.jpeg";
    static readonly string Arquivo = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KitConverter", "config.json");

    /// <summary>
    /// Loaded once, on the first use of the class; later edits to config.json are not seen until
    /// restart.
    /// </summary>
    public static Configuracao Atual { get; private set; } = Carregar();

    public string Saida { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "FM26 Kits Convertidos");
    /// <summary>
    /// A fresh copy of the default list, so edits made through the settings never touch
    /// KitPes.GolasPoloPadrao.
    /// </summary>
    public List<int> GolasPolo { get; set; } = KitPes.GolasPoloPadrao.ToList();
    public bool AssinaturaSite { get; set; } = true;                       // aplica a assinatura no kit
    public string Perfil { get; set; } = Perfis.Todos[0].Id;               // perfil escolhido (origem → destino)
    public bool UsarPng { get; set; }
    public bool MapearFm { get; set; }
    public string? AssinaturaArquivo { get; set; }                        // imagem da assinatura (salva em %AppData%\KitConverter\assinatura.png)

    /// <summary>
    /// A file containing just "null" deserializes to null and also falls back to defaults; missing
    /// properties keep their initializer values.
    /// </summary>
    static Configuracao Carregar()
    {
        // JSON corrompido ou arquivo ilegível: volta aos valores padrão.
        try { if (File.Exists(Arquivo)) return JsonSerializer.Deserialize<Configuracao>(File.ReadAllText(Arquivo)) ?? new(); }
        catch (Exception ex) when (ex is JsonException or IOException) { }
        return new();
    }

    // imagem da assinatura escolhida, ou null se não existir ou não abrir
    public Imagem? ImagemAssinatura()
    {
        // Returns null when no file is set or the file has been deleted since, so callers carry on
        // without a signature.
        if (string.IsNullOrEmpty(AssinaturaArquivo) || !File.Exists(AssinaturaArquivo)) return null;
        try { return Imagem.Abrir(AssinaturaArquivo); }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    public void Salvar()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Arquivo)!);
        File.WriteAllText(Arquivo, JsonSerializer.Serialize(this));
    }

    // sempre fica salva como PNG na pasta de configuração (não depende do arquivo original continuar lá)
    public Imagem DefinirAssinatura(string arquivo)
    {
        var img = Imagem.Abrir(arquivo);
        // Always the same name, so choosing a new image overwrites the previous copy.
        string dest = Path.Combine(Path.GetDirectoryName(Arquivo)!, "assinatura.png");   // salva junto do config.json
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        img.SalvarPng(dest);
        AssinaturaArquivo = dest;
        // Choosing an image also turns the signature back on and saves at once, so the choice
        // survives a crash.
        AssinaturaSite = true;     // escolheu uma imagem, o uso dela é o normal
        Salvar();
        return img;
    }
}
