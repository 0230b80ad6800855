/*
 * Checks the image pieces the kit conversion relies on: resizing, bicubic sampling and the fabric
 * texture. Each test fills an image pixel by pixel through Preenchida and then checks exact RGBA
 * values, or ranges where rounding allows some play.
 */
using KitConverter.Services;

namespace KitConverter.Tests;

// As peças sem WPF em que a conversão se apoia: um erro aqui estraga todo kit.
public class ImagemTests
{
    /// <summary>
    /// Builds an l×a image and sets every pixel from the callback, row by row.
    /// </summary>
    private static Imagem Preenchida(int l, int a, Func<int, int, Cor> cor)
    {
        var img = new Imagem(l, a);
        for (int y = 0; y < a; y++)
        for (int x = 0; x < l; x++)
            img.Set(x, y, cor(x, y));
        return img;
    }

    [Fact]
    public void Redimensionar_divisao_exata_faz_media_do_bloco_com_alfa()
    {
        // 4×2 → 2×1: cada pixel novo é a média (truncada) do seu bloco 2×2
        var img = Preenchida(4, 2, (x, y) => x < 2
            ? new Cor((byte)(10 + x + 2 * y), 200, 0, (byte)(100 + 10 * x))
            : new Cor(255, (byte)(x == 2 ? 0 : 3), 50, 255));

        var m = img.Redimensionar(2, 1);

        Assert.Equal((2, 1), (m.Largura, m.Altura));
        Assert.Equal(new Cor(11, 200, 0, 105), m.Get(0, 0));   // 10,11,12,13 → 11; alfa 100,110 → 105
        Assert.Equal(new Cor(255, 1, 50, 255), m.Get(1, 0));   // 0,3,0,3 → 1
    }

    [Fact]
    public void Redimensionar_outro_tamanho_interpola_bilinear()
    {
        // 2×1 → 4×1: centros em -0.25, 0.25, 0.75 e 1.25 da origem (bordas repetidas)
        var img = Preenchida(2, 1, (x, _) => x == 0 ? new Cor(0, 0, 0, 0) : new Cor(200, 100, 40, 200));

        var m = img.Redimensionar(4, 1);

        // Traced: pixel 1 sits at 0.25, a quarter of the way to the right pixel, so 200·0.25=50,
        // 100·0.25=25, 40·0.25=10; pixel 0 at -0.25 takes the repeated left edge, so it stays
        // zero.
        Assert.Equal(new Cor(0, 0, 0, 0), m.Get(0, 0));
        Assert.Equal(new Cor(50, 25, 10, 50), m.Get(1, 0));
        Assert.Equal(new Cor(150, 75, 30, 150), m.Get(2, 0));
        Assert.Equal(new Cor(200, 100, 40, 200), m.Get(3, 0));
    }

    [Theory]
    [InlineData(2.5, 2.5)]
    [InlineData(0, 0)]
    [InlineData(-0.7, 4.6)]
    [InlineData(4.9, 0.3)]
    [InlineData(1.25, 3.75)]
    public void Bicubica_em_imagem_lisa_devolve_a_mesma_cor(double x, double y)
    {
        var cor = new Cor(10, 200, 77, 128);
        var img = Preenchida(5, 5, (_, _) => cor);

        // Positions off the grid (2.5, 1.25) and outside 0..4 (-0.7, 4.9) must still give the flat
        // colour exactly, so neither the weights nor rounding may shift any channel.
        Assert.Equal(cor, Amostrar.Bicubica(img, x, y));
    }

    [Fact]
    public void Bicubica_num_degrau_e_exata_nos_centros_e_monotona()
    {
        // colunas 0–3 pretas, 4–7 brancas
        var img = Preenchida(8, 3, (x, _) => x < 4 ? new Cor(0, 0, 0) : new Cor(255, 255, 255));

        // At whole column positions the sample must equal the pixel there.
        for (int x = 0; x < 8; x++)
            Assert.Equal(x < 4 ? 0 : 255, Amostrar.Bicubica(img, x, 1).R);

        int anterior = 0;
        // Steps of 0.05 along row 1.3; rows are identical, so only the horizontal kernel matters.
        for (double x = 0; x <= 7; x += 0.05)
        {
            var c = Amostrar.Bicubica(img, x, 1.3);
            Assert.True(c.R >= anterior, $"caiu em x={x}");
            // G and B follow R, and alpha stays 255 both in the black and in the white columns.
            Assert.Equal((c.R, c.R, (byte)255), (c.G, c.B, c.A));
            if (x < 3) Assert.Equal(0, c.R);      // o anel do núcleo não vaza antes do degrau
            if (x > 4) Assert.Equal(255, c.R);
            anterior = c.R;
        }
        // Midway between 0 and 255 the exact value is 127.5, so either rounding is accepted.
        Assert.InRange(Amostrar.Bicubica(img, 3.5, 1).R, 127, 128);
    }

    [Fact]
    public void Tecido_muda_so_os_pixels_de_roupa()
    {
        const int l = 32, a = 32;
        // Every pixel gets its own G and B from x and y, so the texture works on varied pixels,
        // not a flat colour.
        var img = Preenchida(l, a, (x, y) => new Cor(128, (byte)(90 + x), (byte)(60 + y)));
        var roupa = new bool[l * a];
        // The mask covers columns 0–15 from row 8 down: 16×24 = 384 pixels.
        for (int i = 0; i < roupa.Length; i++) roupa[i] = i % l < 16 && i / l >= 8;
        // Aplicar changes the image in place, so the bytes are copied first for comparison.
        var antes = (byte[])img.Px.Clone();

        Tecido.Aplicar(img, roupa);

        int mudados = 0, nRoupa = 0;
        for (int i = 0; i < roupa.Length; i++)
        {
            var px = img.Px.AsSpan(i * 4, 4);
            var orig = antes.AsSpan(i * 4, 4);
            if (!roupa[i]) { Assert.True(px.SequenceEqual(orig), $"pixel {i} fora da roupa mudou"); continue; }
            nRoupa++;
            if (!px.SequenceEqual(orig)) mudados++;
            // a malha mexe pouco: no máximo uns 10%
            Assert.InRange(px[2], 115, 141);
        }
        // With 384 mask pixels, more than 288 must change.
        Assert.True(mudados > nRoupa * 3 / 4, $"só {mudados} de {nRoupa} pixels de roupa mudaram");
    }
}
