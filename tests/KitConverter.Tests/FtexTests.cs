using System.IO.Compression;
using KitConverter.Services;

namespace KitConverter.Tests;

public class FtexTests
{
    // Cabeçalho de 64 bytes + uma entrada de mipmap (dados a partir do byte 80)
    static byte[] Montar(int formato, int w, int h, byte[] corpo, int tam, int comp, int chunks, byte ftexs = 0)
    {
        var d = new byte[80 + corpo.Length];
        "FTEX"u8.CopyTo(d);
        BitConverter.GetBytes(2.04f).CopyTo(d, 4);
        BitConverter.GetBytes((ushort)formato).CopyTo(d, 8);
        BitConverter.GetBytes((ushort)w).CopyTo(d, 10);
        BitConverter.GetBytes((ushort)h).CopyTo(d, 12);
        d[16] = 1;
        d[32] = ftexs;
        BitConverter.GetBytes(80).CopyTo(d, 64);
        BitConverter.GetBytes(tam).CopyTo(d, 68);
        BitConverter.GetBytes(comp).CopyTo(d, 72);
        BitConverter.GetBytes((ushort)chunks).CopyTo(d, 78);
        corpo.CopyTo(d, 80);
        return d;
    }

    static byte[] Zlib(byte[] b)
    {
        var m = new MemoryStream();
        using (var z = new ZLibStream(m, CompressionLevel.Optimal)) z.Write(b);
        return m.ToArray();
    }

    static string Arquivo(byte[] d, string nome)
    {
        // na pasta temporária dos testes (Inicio.cs), apagada no fim da execução
        var p = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "kc-ftex-" + Guid.NewGuid().ToString("N") + nome);
        File.WriteAllBytes(p, d);
        return p;
    }

    static void Pixel(Imagem img, int x, int y, byte r, byte g, byte b, byte a) =>
        Assert.Equal(new Cor(r, g, b, a), img.Get(x, y));

    [Fact]
    public void Bc1EmChunksComUmCruAbrePorKitsSemExtensaoFtex()
    {
        // Bloco A: cor0 vermelho > cor1 azul; coluna 0 índice 1 (azul), o resto índice 0 (vermelho)
        byte[] a = [0x00, 0xF8, 0x1F, 0x00, 0x01, 0x01, 0x01, 0x01];
        // Bloco B: cor0 preto <= cor1 verde; índice 3 (transparente) na coluna 0, índice 1 no resto
        byte[] b = [0x00, 0x00, 0xE0, 0x07, 0x57, 0x57, 0x57, 0x57];
        var za = Zlib(a);
        // Tabela de 2 chunks; o cru (B) fica antes do A no arquivo, offsets contados do mipmap
        int oB = 16, oA = 16 + b.Length;
        var corpo = new byte[oA + za.Length];
        BitConverter.GetBytes((ushort)za.Length).CopyTo(corpo, 0);
        BitConverter.GetBytes((ushort)8).CopyTo(corpo, 2);
        BitConverter.GetBytes(oA).CopyTo(corpo, 4);
        BitConverter.GetBytes((ushort)8).CopyTo(corpo, 8);
        BitConverter.GetBytes((ushort)8).CopyTo(corpo, 10);
        BitConverter.GetBytes((uint)oB | 0x8000_0000).CopyTo(corpo, 12);
        b.CopyTo(corpo, oB);
        za.CopyTo(corpo, oA);

        var img = Kits.AbrirTextura(Arquivo(Montar(2, 8, 4, corpo, 16, 0, 2), "u1.bin"));

        Assert.Equal((8, 4), (img.Largura, img.Altura));
        Pixel(img, 0, 2, 0, 0, 255, 255);
        Pixel(img, 3, 3, 255, 0, 0, 255);
        Pixel(img, 4, 1, 0, 0, 0, 0);
        Pixel(img, 7, 0, 0, 255, 0, 255);
    }

    [Fact]
    public void Bc3NumSoFluxoZlib()
    {
        // Alfa: a0 = 255, a1 = 0; pixel (0,0) índice 1 (alfa 0), os outros índice 0
        // Cor: cor0 vermelho, cor1 preto; pixel (3,3) índice 1, os outros índice 0
        byte[] bloco = [255, 0, 1, 0, 0, 0, 0, 0, 0x00, 0xF8, 0x00, 0x00, 0, 0, 0, 0x40];
        var z = Zlib(bloco);

        var img = Ftex.Abrir(Arquivo(Montar(4, 4, 4, z, 16, z.Length, 0), ".ftex"));

        Pixel(img, 0, 0, 255, 0, 0, 0);
        Pixel(img, 1, 0, 255, 0, 0, 255);
        Pixel(img, 3, 3, 0, 0, 0, 255);
    }

    [Theory]
    [InlineData(0, new byte[] { 10, 20, 30, 40, 50, 60, 70, 80 }, new byte[] { 10, 20, 30, 40, 50, 60, 70, 80 })]
    [InlineData(1, new byte[] { 7, 200 }, new byte[] { 7, 7, 7, 255, 200, 200, 200, 255 })]
    public void FormatosCrusSemCompressao(int formato, byte[] corpo, byte[] esperado)
    {
        var img = Ftex.Abrir(Arquivo(Montar(formato, 2, 1, corpo, corpo.Length, 0, 0), ".ftex"));

        Assert.Equal(esperado, img.Px);
    }

    [Theory]
    [InlineData("magia")]
    [InlineData("cabecalho")]
    [InlineData("mipmap")]
    [InlineData("ftexs")]
    [InlineData("formato")]
    public void CabecalhoRuimDaInvalidData(string caso)
    {
        var d = caso switch
        {
            "ftexs" => Montar(0, 1, 1, new byte[4], 4, 0, 0, ftexs: 1),
            "formato" => Montar(9, 1, 1, new byte[4], 4, 0, 0),
            // O mipmap diz 4 bytes crus, o arquivo só tem 3
            "mipmap" => Montar(0, 1, 1, new byte[3], 4, 0, 0),
            _ => Montar(0, 1, 1, new byte[4], 4, 0, 0),
        };
        if (caso == "magia") d[0] = (byte)'X';
        if (caso == "cabecalho") d = d[..40];

        Assert.Throws<InvalidDataException>(() => Ftex.Abrir(Arquivo(d, ".ftex")));
    }
}
