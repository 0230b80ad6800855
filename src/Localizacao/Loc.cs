using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace FmKits.Localizacao;

/// <summary>
/// Textos da interface, lidos do JSON embutido "textos/&lt;código&gt;.json" (chave → texto).
/// Inglês até Iniciar escolher o idioma do sistema.
/// </summary>
public static class Loc
{
    public sealed record Idioma(string Codigo);

    private static Dictionary<string, string>? _textos;

    public static Idioma Atual { get; private set; } = new("en");

    public static CultureInfo Cultura { get; private set; } = CultureInfo.GetCultureInfo("en");

    // Ninguém dispara hoje: não há troca de idioma com o programa aberto.
#pragma warning disable CS0067
    public static event Action? IdiomaMudou;
#pragma warning restore CS0067

    /// <summary>O idioma da interface do sistema, se houver textos para ele; senão inglês.</summary>
    public static void Iniciar()
    {
        var ui = CultureInfo.CurrentUICulture;
        bool temTextos = typeof(Loc).Assembly.GetManifestResourceInfo($"textos/{ui.TwoLetterISOLanguageName}.json") != null;
        Atual = new(temTextos ? ui.TwoLetterISOLanguageName : "en");
        Cultura = temTextos ? ui : CultureInfo.GetCultureInfo("en");
        _textos = Carregar(Atual.Codigo);
    }

    /// <summary>O texto da chave formatado com os argumentos; chave desconhecida volta ela mesma.</summary>
    public static string T(string chave, params object[] args)
    {
        // Antes de Iniciar (linha de comando, testes) carrega o inglês na primeira chamada.
        var textos = _textos ??= Carregar(Atual.Codigo);
        return string.Format(Cultura, textos.TryGetValue(chave, out var texto) ? texto : chave, args);
    }

    private static Dictionary<string, string> Carregar(string codigo)
    {
        using Stream s = typeof(Loc).Assembly.GetManifestResourceStream($"textos/{codigo}.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(s)!;
    }
}
