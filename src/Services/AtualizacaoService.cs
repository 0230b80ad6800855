using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace KitConverter.Services;

/// <summary>
/// Atualização pelo site: lê o feed JSON (versao, notas, url, pacote, sha256), baixa o zip do
/// programa para a pasta de dados, confere o SHA-256 e instala por cima da pasta do programa.
/// </summary>
public static class AtualizacaoService
{
    /// <summary>Versão nova oferecida pelo feed: página de download, pacote zip e seu SHA-256.</summary>
    public sealed record InfoAtualizacao(string Versao, string Notas, string Url, string Pacote, string Sha256);

    // endereço do feed no site; KC_ATUALIZACAO aponta para outro (ex.: stubs/atualizacao)
    const string FeedPadrao = "https://kits-site.example/atualizacao/versao.json";

    static readonly HttpClient _http = new();

    // Campos em minúsculas no feed; faltar um deles ou vir null é erro de leitura.
    static readonly JsonSerializerOptions _json = new()
    {
        PropertyNameCaseInsensitive = true,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    public static string TextoVersaoAtual { get; } =
        typeof(AtualizacaoService).Assembly.GetName().Version!.ToString(3);

    static string CaminhoPacote => Path.Combine(LogService.PastaPrograma, "atualizacao.zip");

    /// <summary>A pasta do programa aceita gravação (tenta criar e apagar um arquivo nela).</summary>
    public static bool PodeSeAtualizar
    {
        get
        {
            try
            {
                File.Create(Path.Combine(AppContext.BaseDirectory, Path.GetRandomFileName()), 1,
                    FileOptions.DeleteOnClose).Dispose();
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        }
    }

    /// <summary>Info só quando o feed traz versão mais nova; null se não, e em qualquer falha.</summary>
    public static async Task<InfoAtualizacao?> VerificarAsync()
    {
        try
        {
            string endereco = Environment.GetEnvironmentVariable("KC_ATUALIZACAO") ?? FeedPadrao;
            var info = JsonSerializer.Deserialize<InfoAtualizacao>(await _http.GetStringAsync(endereco), _json);
            return info is not null && Version.Parse(info.Versao) > Version.Parse(TextoVersaoAtual) ? info : null;
        }
        catch (Exception e)
        {
            // a busca nunca atrapalha o uso: só fica no log
            LogService.Registrar($"Update check failed: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Baixa o pacote para a pasta de dados informando o progresso de 0 a 1. SHA-256 diferente
    /// do feed: apaga o arquivo e lança InvalidDataException.
    /// </summary>
    public static async Task BaixarAsync(InfoAtualizacao info, IProgress<double> progresso)
    {
        Directory.CreateDirectory(LogService.PastaPrograma);
        using var resposta = await _http.GetAsync(info.Pacote, HttpCompletionOption.ResponseHeadersRead);
        resposta.EnsureSuccessStatusCode();
        long total = resposta.Content.Headers.ContentLength ?? 0;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        progresso.Report(0);
        await using (var origem = await resposta.Content.ReadAsStreamAsync())
        await using (var destino = File.Create(CaminhoPacote))
        {
            var buffer = new byte[81920];
            long lidos = 0;
            int n;
            while ((n = await origem.ReadAsync(buffer)) > 0)
            {
                await destino.WriteAsync(buffer.AsMemory(0, n));
                hash.AppendData(buffer, 0, n);
                lidos += n;
                // sem Content-Length não há fração: só o 0 e, no fim, o 1
                if (total > 0) progresso.Report(Math.Min(1, (double)lidos / total));
            }
        }
        progresso.Report(1);
        if (!string.Equals(Convert.ToHexString(hash.GetHashAndReset()), info.Sha256,
                StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(CaminhoPacote);
            throw new InvalidDataException("Update package SHA-256 does not match the feed.");
        }
    }

    /// <summary>
    /// Extrai o pacote baixado por cima da pasta do programa e abre o novo executável com
    /// --atualizado. Cada arquivo existente vira *.old antes: no Windows o .exe em uso pode ser
    /// renomeado, mas não sobrescrito.
    /// </summary>
    public static void InstalarEReabrir()
    {
        string pasta = AppContext.BaseDirectory;
        using (var zip = ZipFile.OpenRead(CaminhoPacote))
        {
            foreach (var item in zip.Entries)
            {
                string destino = Path.Combine(pasta, item.FullName);
                if (File.Exists(destino)) File.Move(destino, destino + ".old", true);
            }
            zip.ExtractToDirectory(pasta);
        }
        Process.Start(Environment.ProcessPath!, "--atualizado");
    }

    /// <summary>Na abertura: apaga os *.old da última instalação e o pacote baixado. Nunca lança.</summary>
    public static void LimparSobras()
    {
        try
        {
            var sobras = Directory.EnumerateFiles(AppContext.BaseDirectory, "*.old", SearchOption.AllDirectories)
                .Append(CaminhoPacote).ToList();
            foreach (var arq in sobras)
                try { File.Delete(arq); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
