using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using BCnEncoder.Decoder;
using BCnEncoder.Shared;

namespace KitConverter.Services;

/// <summary>
/// Leitor das texturas .ftex do jogo: só o mipmap 0, com todos os dados dentro do arquivo.
/// </summary>
public static class Ftex
{
    public static Imagem Abrir(string caminho)
    {
        var d = File.ReadAllBytes(caminho);
        if (d.Length < 4 || d[0] != 'F' || d[1] != 'T' || d[2] != 'E' || d[3] != 'X')
            throw new InvalidDataException("Not an FTEX file.");
        if (d.Length < 64) throw Curto();
        int formato = U16(d, 8), largura = U16(d, 10), altura = U16(d, 12);
        if (d[32] != 0) throw new InvalidDataException("FTEX with external .ftexs files is not supported.");
        // Blocos de 4x4: BC1 usa 8 bytes por bloco, BC2/BC3/BC7 usam 16
        long blocos = (long)((largura + 3) / 4) * ((altura + 3) / 4);
        (long precisa, CompressionFormat bc) = formato switch
        {
            0 => ((long)largura * altura * 4, CompressionFormat.Unknown),
            1 => ((long)largura * altura, CompressionFormat.Unknown),
            // O BC1 do formato tem alfa de 1 bit (índice 3 transparente quando cor0 <= cor1)
            2 => (blocos * 8, CompressionFormat.Bc1WithAlpha),
            3 => (blocos * 16, CompressionFormat.Bc2),
            4 => (blocos * 16, CompressionFormat.Bc3),
            11 => (blocos * 16, CompressionFormat.Bc7),
            _ => throw new InvalidDataException($"Unknown FTEX pixel format {formato}."),
        };
        if (d[16] == 0 || d.Length < 64 + 16) throw Curto();

        // Entrada do mipmap 0 na tabela logo após o cabeçalho
        byte[] dados = Mipmap(d, U32(d, 64), (int)U32(d, 68), (int)U32(d, 72), U16(d, 78));
        if (dados.Length < precisa) throw Curto();

        var img = new Imagem(largura, altura);
        var px = img.Px;
        int n = largura * altura;
        if (formato == 0) Buffer.BlockCopy(dados, 0, px, 0, px.Length);
        else if (formato == 1)
            for (int i = 0; i < n; i++)
            {
                px[i * 4] = px[i * 4 + 1] = px[i * 4 + 2] = dados[i];
                px[i * 4 + 3] = 255;
            }
        else
        {
            // O decodificador devolve RGBA; a Imagem guarda BGRA
            var cores = new BcDecoder().DecodeRaw(dados[..(int)precisa], largura, altura, bc);
            for (int i = 0; i < n; i++)
            {
                px[i * 4] = cores[i].b;
                px[i * 4 + 1] = cores[i].g;
                px[i * 4 + 2] = cores[i].r;
                px[i * 4 + 3] = cores[i].a;
            }
        }
        return img;
    }

    static byte[] Mipmap(byte[] d, long ofs, int tam, int comp, int chunks)
    {
        var saida = new MemoryStream();
        // Sem chunks: tamanho comprimido 0 quer dizer bytes crus
        if (chunks == 0) Trecho(d, ofs, comp == 0 ? tam : comp, comp != 0, saida);
        else
            for (int i = 0; i < chunks; i++)
            {
                // Tabela de chunks: u16 comprimido, u16 descomprimido, u32 offset (bit 31 = cru)
                long e = ofs + i * 8;
                if (e + 8 > d.Length) throw Curto();
                uint o = U32(d, (int)e + 4);
                bool cru = (o & 0x8000_0000) != 0;
                Trecho(d, ofs + (o & 0x7FFF_FFFF), cru ? U16(d, (int)e + 2) : U16(d, (int)e), !cru, saida);
            }
        return saida.ToArray();
    }

    static void Trecho(byte[] d, long ini, int tam, bool zlib, MemoryStream saida)
    {
        if (tam < 0 || ini + tam > d.Length) throw Curto();
        if (!zlib) { saida.Write(d, (int)ini, tam); return; }
        using var z = new ZLibStream(new MemoryStream(d, (int)ini, tam), CompressionMode.Decompress);
        z.CopyTo(saida);
    }

    static InvalidDataException Curto() => new("FTEX data is shorter than it says.");

    static int U16(byte[] d, int i) => BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(i));

    static uint U32(byte[] d, int i) => BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(i));
}
