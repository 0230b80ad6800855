/*
 * Runs AtualizacaoService against a local HttpListener that serves byte arrays from _arquivos by
 * URL path, with KC_ATUALIZACAO pointed at it for the feed. Each test registers its files first
 * and then calls the service, and Dispose closes the listener and restores the variable. The feed
 * cases check that VerificarAsync returns null rather than throwing on an older or equal version,
 * a missing field, broken JSON or an unreachable address. The download cases check progress
 * reports, the case-insensitive hash check and cleanup, and LimparSobras is checked against *.old
 * files at two folder depths.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using KitConverter.Services;

namespace KitConverter.Tests;

// KC_ATUALIZACAO e o pacote baixado valem para o processo inteiro: nada disto roda em paralelo.
[Collection("Atualizacao")]
public sealed class AtualizacaoTests : IDisposable
{
    /// <summary>
    /// The pacote URL here is only compared in the assertions and is never downloaded.
    /// </summary>
    const string Resto = "\"notas\":\"Notas\",\"url\":\"https://kits-site.example/\",\"pacote\":\"http://127.0.0.1/p.zip\"";

    // servidor do feed e do pacote: caminho -> conteúdo
    readonly Dictionary<string, byte[]> _arquivos = [];
    readonly HttpListener _servidor = new();
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own listener on its own
    /// port.
    /// </summary>
    readonly string _base = $"http://127.0.0.1:{PortaLivre()}/";
    /// <summary>
    /// Saved so Dispose can put back the process-wide value that the tests overwrite.
    /// </summary>
    readonly string? _feedAntes = Environment.GetEnvironmentVariable("KC_ATUALIZACAO");

    public AtualizacaoTests()
    {
        _servidor.Prefixes.Add(_base);
        _servidor.Start();
        // The loop is left running on purpose and ends when Close makes GetContextAsync throw.
        _ = Servir();
    }

    public void Dispose()
    {
        _servidor.Close();
        Environment.SetEnvironmentVariable("KC_ATUALIZACAO", _feedAntes);
    }

    /// <summary>
    /// Binding to port 0 makes the OS pick a free port, which is read back and released; nothing is
    /// listening on it afterwards.
    /// </summary>
    static int PortaLivre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int porta = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return porta;
    }

    async Task Servir()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await _servidor.GetContextAsync(); }
            catch (Exception) { return; }
            // Any unregistered path answers 404, which BaixarAsync turns into an exception through
            // EnsureSuccessStatusCode.
            if (_arquivos.TryGetValue(ctx.Request.Url!.AbsolutePath, out var corpo))
            {
                // Without a Content-Length, BaixarAsync would report only 0 and 1, and the
                // progress test would fail.
                ctx.Response.ContentLength64 = corpo.Length;
                await ctx.Response.OutputStream.WriteAsync(corpo);
            }
            else ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }
    }

    sealed class Anotacoes : IProgress<double>
    {
        public List<double> Valores { get; } = [];
        public void Report(double valor) => Valores.Add(valor);
    }

    /// <summary>
    /// Only the Pacote URL and the hash matter to BaixarAsync; the version is never compared there.
    /// </summary>
    AtualizacaoService.InfoAtualizacao Pacote(byte[] conteudo, string sha256)
    {
        _arquivos["/pacote.zip"] = conteudo;
        return new("9.9.9", "", "https://kits-site.example/", _base + "pacote.zip", sha256);
    }

    static string[] PacotesBaixados() =>
        Directory.Exists(LogService.PastaPrograma) ? Directory.GetFiles(LogService.PastaPrograma, "*.zip") : [];

    // "{atual}" vira a versão em execução; feed null = endereço sem servidor
    [Theory]
    [InlineData("{\"versao\":\"99.1.0\"," + Resto + ",\"sha256\":\"ab\"}", "99.1.0")]
    [InlineData("{\"versao\":\"{atual}\"," + Resto + ",\"sha256\":\"ab\"}", null)]
    [InlineData("{\"versao\":\"0.9\"," + Resto + ",\"sha256\":\"ab\"}", null)]
    [InlineData("{\"versao\":\"99.1.0\"," + Resto + "}", null)]
    [InlineData("{\"versao\":\"99.1.0\",", null)]
    [InlineData(null, null)]
    public async Task VerificarSoOfereceVersaoMaisNovaENuncaLanca(string? feed, string? esperada)
    {
        // A fresh free port with no listener makes the request itself fail, which VerificarAsync
        // must catch.
        if (feed is null)
            Environment.SetEnvironmentVariable("KC_ATUALIZACAO", $"http://127.0.0.1:{PortaLivre()}/versao.json");
        else
        {
            _arquivos["/versao.json"] = System.Text.Encoding.UTF8.GetBytes(
                feed.Replace("{atual}", AtualizacaoService.TextoVersaoAtual));
            Environment.SetEnvironmentVariable("KC_ATUALIZACAO", _base + "versao.json");
        }

        // A missing sha256 fails through RespectRequiredConstructorParameters, the truncated JSON
        // fails to parse, and "0.9" and the running version are not newer, so all of these give
        // null.
        var info = await AtualizacaoService.VerificarAsync();

        Assert.Equal(esperada, info?.Versao);
        if (info is not null)
            Assert.Equal(("Notas", "https://kits-site.example/", "http://127.0.0.1/p.zip", "ab"),
                (info.Notas, info.Url, info.Pacote, info.Sha256));
    }

    [Fact]
    public async Task BaixarInformaProgressoAteUmEGuardaOPacoteQuandoOHashConfere()
    {
        var conteudo = RandomNumberGenerator.GetBytes(300_000);
        var progresso = new Anotacoes();

        // hash em minúsculas, como sai do sha256sum
        await AtualizacaoService.BaixarAsync(
            Pacote(conteudo, Convert.ToHexString(SHA256.HashData(conteudo)).ToLowerInvariant()), progresso);

        // More than two values means at least one fraction between the initial 0 and the final 1.
        Assert.True(progresso.Valores.Count > 2);
        // The list equals its sorted copy only if progress never goes backwards.
        Assert.Equal(progresso.Valores.Order(), progresso.Valores);
        Assert.Equal(0, progresso.Valores[0]);
        Assert.Equal(1, progresso.Valores[^1]);
        Assert.Equal(conteudo, File.ReadAllBytes(Assert.Single(PacotesBaixados())));
    }

    [Fact]
    public async Task BaixarComHashErradoLancaENaoDeixaArquivo()
    {
        var conteudo = RandomNumberGenerator.GetBytes(1000);
        // The hash of the content plus one extra byte cannot match, and it is left in upper case.
        string outro = Convert.ToHexString(SHA256.HashData(conteudo.Append((byte)0).ToArray()));

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            AtualizacaoService.BaixarAsync(Pacote(conteudo, outro), new Anotacoes()));

        // The mismatch branch deletes the zip before throwing.
        Assert.Empty(PacotesBaixados());
    }

    [Fact]
    public async Task BaixarPacoteInexistenteLancaHttpRequestException()
    {
        var info = new AtualizacaoService.InfoAtualizacao("9.9.9", "", "", _base + "nao-existe.zip", "");

        await Assert.ThrowsAsync<HttpRequestException>(() => AtualizacaoService.BaixarAsync(info, new Anotacoes()));
    }

    [Fact]
    public async Task LimparSobrasApagaOsOldEOPacoteBaixado()
    {
        var conteudo = RandomNumberGenerator.GetBytes(100);
        // Downloads a real package first, so LimparSobras has one to delete.
        await AtualizacaoService.BaixarAsync(
            Pacote(conteudo, Convert.ToHexString(SHA256.HashData(conteudo))), new Anotacoes());
        string pasta = Path.Combine(AppContext.BaseDirectory, "sobras-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(pasta);
        try
        {
            // One .old file at the root and one in a subfolder exercise the recursive search.
            string[] velhos = [Path.Combine(AppContext.BaseDirectory, "KitConverter-teste.exe.old"),
                Path.Combine(pasta, "KitConverter.dll.old")];
            string atual = Path.Combine(pasta, "KitConverter.dll");
            foreach (var arq in velhos.Append(atual)) File.WriteAllText(arq, "x");

            AtualizacaoService.LimparSobras();

            Assert.All(velhos, v => Assert.False(File.Exists(v)));
            // Only the *.old pattern is deleted, so the current file must survive.
            Assert.True(File.Exists(atual));
            Assert.Empty(PacotesBaixados());
        }
        finally { Directory.Delete(pasta, true); }
    }
}
