/*
 * Loads the real club catalog through Clubes.CarregarAsync and checks its behaviour: women's and
 * youth entries are dropped, Sugerir ranks clubs for a country and folder name despite accents,
 * word order, extra words or an unknown country, Buscar matches by text, and a choice saved with
 * Salvar is read back by a new instance.
 */
using KitConverter.Services;

namespace KitConverter.Tests;

public class ClubesTests
{
    /// <summary>
    /// Each call builds and loads a fresh instance, so in-memory state never leaks between tests.
    /// </summary>
    static async Task<Clubes> Carregado()
    {
        var c = new Clubes();
        await c.CarregarAsync();
        return c;
    }

    [Fact]
    public async Task CarregarAsync_DeixaForaFemininoEBase()
    {
        var c = await Carregado();
        Assert.Equal("Arsenal", c.PorId("1001")?.Nome);
        // Arsenal Women e Flamengo Sub-20 ficam fora; a reserva fica (só é penalizada)
        Assert.Null(c.PorId("1054"));
        Assert.Null(c.PorId("1055"));
        Assert.DoesNotContain(c.Todos, x => x.Nome is "Arsenal Women" or "Flamengo Sub-20");
        Assert.Contains(c.Todos, x => x.Id == "1056");
        Assert.True(c.EhPais("brazil"));
    }

    [Theory]
    [InlineData("Brazil", "Gremio", "1023")]                      // sem acento
    [InlineData("Spain", "Madrid Atletico", "1009")]              // outra ordem
    [InlineData("Portugal", "Sport Lisboa e Benfica", "1026")]    // palavras a mais
    [InlineData("Brazil", "Flamengo", "1019")]                    // Brasileirão bate Carioca
    [InlineData("Kits", "Juventus", "1013")]                      // país desconhecido: catálogo todo
    public async Task Sugerir_AchaOClubeDaPasta(string pais, string pasta, string id)
    {
        var s = (await Carregado()).Sugerir(pais, pasta);
        // Index 0 is the best suggestion, and its score must stay at 0.8 or more.
        Assert.Equal(id, s[0].Clube.Id);
        Assert.True(s[0].Nota >= 0.8);
    }

    [Fact]
    public async Task Sugerir_TimePrincipalAntesDaReserva()
    {
        var s = (await Carregado()).Sugerir("Argentina", "River Plate");
        Assert.Equal("1031", s[0].Clube.Id);
        // a reserva cai abaixo do corte de 0.6 do lote
        Assert.True(s.Single(x => x.Clube.Id == "1056").Nota < 0.6);
    }

    [Fact]
    public async Task Buscar_PorTexto()
    {
        var c = await Carregado();
        Assert.Equal("1017", c.Buscar("napoli")[0].Clube.Id);
        // A query of only spaces gives no results.
        Assert.Empty(c.Buscar("  "));
    }

    [Fact]
    public async Task Escolha_VoltaComOutraGrafia()
    {
        var c = await Carregado();
        Assert.Null(c.Escolha("Brazil", "Tricolor Paulista"));
        c.Salvar("Brazil", "Tricolor Paulista", c.PorId("1022")!);
        // outra instância lê escolhas.json do disco
        var outra = await Carregado();
        // The lookup must match despite the different case of the country and the hyphen in the
        // folder name.
        Assert.Equal("1022", outra.Escolha("BRAZIL", "tricolor-paulista")?.Id);
    }
}
