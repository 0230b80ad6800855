/*
 * Tests how KitPes finds kits: in club folders by kit code, and as loose square PNGs in one
 * folder. It also tests how LinhaClube names the output file. Each test instance gets its own
 * temporary folder, removed in Dispose. Files are zero-filled with chosen sizes, because here the
 * choice depends on the name, the extension and the size. Loose PNGs get a real header because the
 * image size is read from it.
 */
using System.Buffers.Binary;
using KitConverter.Services;

namespace KitConverter.Tests;

public class KitPesTests : IDisposable
{
    readonly string _raiz = Directory.CreateTempSubdirectory("kc-kitpes-").FullName;

    public void Dispose() => Directory.Delete(_raiz, true);

    /// <summary>
    /// Writes a file of the given size, creating its folders, and returns the full path.
    /// </summary>
    string Arquivo(string relativo, int bytes = 10)
    {
        var caminho = Path.Combine(_raiz, relativo);
        Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
        File.WriteAllBytes(caminho, new byte[bytes]);
        return caminho;
    }

    // só a assinatura PNG e o cabeçalho IHDR; sem assinatura, o mesmo cabeçalho num arquivo que não é PNG
    void Png(string nome, int w, int h, bool assinatura = true)
    {
        // 33 bytes: 8 of signature, 4 of length, 4 of type, 13 of IHDR data and 4 of CRC;
        // everything except width and height stays zero.
        var b = new byte[33];
        // With assinatura false, only the second byte changes, so the signature no longer matches.
        new byte[] { 0x89, (byte)(assinatura ? 0x50 : 0x4A), 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }.CopyTo(b, 0);
        // The chunk length and the dimensions are big-endian, as PNG requires.
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(8), 13);
        "IHDR"u8.CopyTo(b.AsSpan(12));
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(16), (uint)w);
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(20), (uint)h);
        File.WriteAllBytes(Path.Combine(_raiz, nome), b);
    }

    [Fact]
    public void DoClube_EscolheTexturaELeGola()
    {
        var uxpy = Arquivo("p1/u0001p1.ftex", 10);        // uXpY ganha do png maior
        Arquivo("p1/p1.png", 500);
        Arquivo("p1/p1_back.png", 900);                   // não termina no código
        File.WriteAllText(Path.Combine(_raiz, "p1", "config.txt"), "Name=Casa\nCollar = 12\nCollar=3\n");
        var ftex = Arquivo("p2/p2.ftex", 10);             // extensão preferida antes do tamanho
        Arquivo("p2/clube_p2.png", 500);
        // An uppercase folder still gives the lowercase code "p10".
        Arquivo("P10/p10.ftex");
        Arquivo("g1/a_g1.ftex", 10);
        // With two textures of the same extension in g1, the larger file wins.
        var maior = Arquivo("g1/b_g1.ftex", 50);
        Arquivo("p3/config.txt");                         // sem textura: fica fora
        // A folder whose name is not a kit code yields nothing, even with a png inside.
        Arquivo("extras/p4.png");

        var kits = KitPes.DoClube(_raiz);

        // p10 comes after p2, so codes are ordered by number, not as text, and g1 comes after the
        // p codes.
        Assert.Equal(["p1", "p2", "p10", "g1"], kits.Select(k => k.Codigo));
        Assert.Equal([uxpy, ftex, maior], new[] { kits[0], kits[1], kits[3] }.Select(k => k.Arquivo));
        // The first Collar line counts, even with spaces around the "=".
        Assert.Equal(12, kits[0].Gola);
        Assert.Null(kits[1].Gola);
    }

    [Fact]
    public void Soltos_SoPngsQuadradosDeKit()
    {
        Png("Clube.png", 1024, 1024);
        Png("Clube_G3.png", 4096, 4096);
        Png("shop2.png", 2048, 2048);
        Png("Clube_back.png", 2048, 2048);
        Png("grande.png", 8192, 8192);
        Png("pequeno.png", 512, 512);
        Png("largo.png", 2048, 1024);
        Png("falso.png", 2048, 2048, assinatura: false);
        File.WriteAllText(Path.Combine(_raiz, "curto.png"), "texto");
        File.WriteAllText(Path.Combine(_raiz, "config.txt"), "Collar=7");

        var kits = KitPes.Soltos(_raiz);
        // Only real PNGs, square and from 1024 to 4096, pass; a name with no code becomes p1, and
        // "_G3" becomes g3.
        Assert.Equal(["Clube.png:p1", "Clube_G3.png:g3", "shop2.png:p1"],
            kits.Select(k => $"{Path.GetFileName(k.Arquivo)}:{k.Codigo}"));
        // The config.txt in the folder gives the collar to every loose kit.
        Assert.All(kits, k => Assert.Equal(7, k.Gola));

        // FM26: os sufixos auxiliares entram e a gola é sempre 1
        var fm26 = KitPes.Soltos(_raiz, fm26: true);
        Assert.Contains(fm26, k => Path.GetFileName(k.Arquivo) == "Clube_back.png");
        Assert.All(fm26, k => Assert.Equal(1, k.Gola));
    }

    /// <summary>
    /// Cases: a mapped goalkeeper uses the club id and "gk_away", an unmapped p3 uses the folder
    /// name and "third", and a loose file keeps its stem with "_3d" written once.
    /// </summary>
    [Theory]
    [InlineData(true, false, "g2", "/c/Santos/g2/u0001g2.ftex", "1019_gk_away_3d.png")]
    [InlineData(false, false, "p3", "/c/Santos/p3/u0001p3.ftex", "Santos_third_3d.png")]
    [InlineData(false, true, "p1", "/c/Casa_3D.PNG", "Casa_3d.png")]
    public void LinhaClube_NomeSaida(bool mapear, bool solto, string codigo, string arquivo, string esperado)
    {
        var kit = new KitPes { Codigo = codigo, Arquivo = arquivo };
        var linha = new LinhaClube
        {
            Pais = "Brazil", NomePasta = "Santos", Pasta = Path.GetDirectoryName(arquivo)!,
            Kits = [kit], Solto = solto, Mapear = mapear,
        };
        if (mapear) linha.Clube = new ClubeFm("1019", "Flamengo", "Brazil", "Brasileirão Série A", 0);
        Assert.Equal(esperado, linha.NomeSaida(kit));
    }
}
