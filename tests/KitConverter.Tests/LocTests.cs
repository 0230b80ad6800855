/*
 * Tests Loc: text with arguments, the fallback for unknown keys and languages, and a scan of the
 * sources showing that every key requested exists in English.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using FmKits.Localizacao;

namespace KitConverter.Tests;

public class LocTests
{
    [Fact]
    public void TextoComArgumentosNaCulturaDoIdioma()
    {
        // 0.5 comes out as "50%" in the English culture.
        Assert.Equal("Downloading... 50%", Loc.T("upd.baixandoP", 0.5));
        Assert.Equal("Could not open a.ftex: no access", Loc.T("lote.erroAbrir", "a.ftex", "no access"));
        Assert.Equal("12 line(s) · 30 kit(s) · 2 without a club", Loc.T("lote.resumo", 12, 30) + Loc.T("lote.resumoSemId", 2));
    }

    [Fact]
    public void ChaveDesconhecidaVoltaElaMesma() => Assert.Equal("nao.existe", Loc.T("nao.existe", 3));

    [Fact]
    public void IdiomaSemTextosFicaEmIngles()
    {
        var antes = CultureInfo.CurrentUICulture;
        try
        {
            // French has no texts, so Iniciar must fall back to English; the culture is restored
            // in finally.
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("fr-FR");
            Loc.Iniciar();
            Assert.Equal("en", Loc.Atual.Codigo);
            Assert.Equal("Downloading... 50%", Loc.T("upd.baixandoP", 0.5));
        }
        finally { CultureInfo.CurrentUICulture = antes; }
    }

    // Toda chave que o código pede existe no en.json (senão a tela mostra a chave crua).
    [Fact]
    public void TodaChaveDoCodigoTemTexto()
    {
        // Walks up from the build folder until it finds src/Recursos.
        var pasta = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(pasta.FullName, "src", "Recursos"))) pasta = pasta.Parent!;
        // The regex also catches Loc.T(cond ? "a" : "b") and keeps both keys; an empty group 2 is
        // dropped.
        var chaves = Directory.EnumerateFiles(Path.Combine(pasta.FullName, "src"), "*.cs", SearchOption.AllDirectories)
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"Loc\.T\((?:[^""();]*\? )?""([a-zA-Z0-9.]+)""(?: : ""([a-zA-Z0-9.]+)"")?"))
            .SelectMany(m => new[] { m.Groups[1].Value, m.Groups[2].Value }).Where(c => c != "").Distinct().ToList();
        // Guards against a regex that silently finds nothing.
        Assert.True(chaves.Count > 80);
        // Three zeros fill any placeholders; getting the key back means it has no text.
        Assert.DoesNotContain(chaves, c => Loc.T(c, 0, 0, 0) == c);
    }
}
