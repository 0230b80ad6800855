using System.Windows.Media.Imaging;
using Ret = (int X, int Y, int L, int A);

namespace KitConverter.Services;

/// <summary>
/// Converte a textura do PES (2048×2048 de referência) para o layout do FM26:
/// painéis copiados, tecido, faixa do site e gola.
/// </summary>
public static class Conversor
{
    private const int Ref = 2048;

    // Cada painel: retângulo no PES → retângulo no FM26 (x, y, largura, altura).
    // A frente fica 512 px abaixo: o pixel (x, y) do FM26 mostra o (x, y - 512) do PES,
    // e o decote cai onde a GolaModelo desenha (x 474–555, y 558–635).
    private static readonly (Ret Pes, Ret Fm)[] Paineis =
    [
        ((0, 0, 1024, 1024), (0, 512, 1024, 1024)),           // camisa, frente
        ((1024, 0, 1024, 1024), (1024, 512, 1024, 1024)),     // camisa, costas
        ((0, 1024, 512, 512), (0, 0, 512, 512)),              // manga esquerda
        ((512, 1024, 512, 512), (512, 0, 512, 512)),          // manga direita
        ((1024, 1024, 1024, 512), (1024, 0, 1024, 512)),      // calção
        ((0, 1536, 1024, 512), (0, 1536, 1024, 512)),         // meiões
    ];

    // Área livre do FM26, só para a faixa do site (centralizada nela).
    private static readonly Ret Livre = (1024, 1536, 1024, 512);
    private const int FaixaL = 280, FaixaA = 56;

    // Trecho liso do peito na frente do PES, logo abaixo do decote, para a cor da camisa.
    private static readonly Ret Peito = (472, 150, 80, 50);

    private static readonly Lazy<Imagem> Faixa = new(() =>
    {
        using var s = typeof(Conversor).Assembly.GetManifestResourceStream("faixa.png")!;
        return Imagem.De(BitmapFrame.Create(s, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad));
    });

    /// <summary>A faixa do site embutida, 280×56; lida só no primeiro uso.</summary>
    public static Imagem FaixaPadrao => Faixa.Value;

    public static ResultadoConversao Converter(Imagem entrada, OpcoesConversao op)
    {
        // 1. tamanho de referência: a GolaModelo amostra o pes por coordenadas absolutas
        var pes = entrada.Largura == Ref && entrada.Altura == Ref ? entrada : entrada.Redimensionar(Ref, Ref);

        // 2. cores
        var camisa = op.CorCamisa ?? Media(pes, Peito);
        var fundo = op.CorFundo ?? camisa;
        var corGola = camisa.Escurecer(1 - op.EscurecerGola);

        // 3. fundo e painéis (os quatro canais, o alfa do PES fica)
        var kit = new Imagem(Ref, Ref);
        for (int y = 0; y < Ref; y++)
        for (int x = 0; x < Ref; x++)
            kit.Set(x, y, fundo);
        var roupa = new bool[Ref * Ref];
        foreach (var (o, d) in Paineis)
            Parallel.For(d.Y, d.Y + d.A, y =>
            {
                for (int x = d.X; x < d.X + d.L; x++)
                {
                    kit.Set(x, y, Amostrar.Bicubica(pes,
                        o.X + (x - d.X + 0.5) * o.L / d.L - 0.5,
                        o.Y + (y - d.Y + 0.5) * o.A / d.A - 0.5));
                    roupa[y * Ref + x] = true;
                }
            });

        // 4. tecido
        if (op.Tecido) Tecido.Aplicar(kit, roupa);

        // 5. faixa do site, misturada pelo próprio alfa
        if (op.AssinaturaSite)
        {
            var f = op.ImagemAssinatura ?? FaixaPadrao;
            if (f.Largura != FaixaL || f.Altura != FaixaA) f = f.Redimensionar(FaixaL, FaixaA);
            int fx = Livre.X + (Livre.L - FaixaL) / 2, fy = Livre.Y + (Livre.A - FaixaA) / 2;
            for (int y = 0; y < FaixaA; y++)
            for (int x = 0; x < FaixaL; x++)
            {
                var c = f.Get(x, y);
                var k = kit.Get(fx + x, fy + y);
                double a = c.A / 255d;
                kit.Set(fx + x, fy + y, new Cor(Mistura(k.R, c.R, a), Mistura(k.G, c.G, a),
                                                Mistura(k.B, c.B, a), Mistura(k.A, 255, a)));
            }
        }

        // 6. o kit sem gola fica guardado; a gola vai numa cópia, pelo mesmo caminho da troca
        var r = new ResultadoConversao(kit, fundo, corGola, kit, pes);
        return r with { Kit = TrocarGola(r, op.Gola ?? 1, op.GolaPolo) };
    }

    /// <summary>O kit com outra gola, desenhada numa cópia do kit sem gola.</summary>
    public static Imagem TrocarGola(ResultadoConversao r, int gola, bool polo)
    {
        var kit = r.SemGola!.Copia();
        GolaModelo.Carregar(gola)?.Aplicar(kit, r.Pes!, polo ? r.CorFundo : r.CorGola);
        return kit;
    }

    /// <summary>Miniatura do kit inteiro com a gola dada.</summary>
    public static Imagem PreviaGola(ResultadoConversao r, int gola) =>
        TrocarGola(r, gola, KitPes.GolasPolo.Contains(gola)).Redimensionar(256, 256);

    private static Cor Media(Imagem img, Ret q)
    {
        long r = 0, g = 0, b = 0;
        for (int y = q.Y; y < q.Y + q.A; y++)
        for (int x = q.X; x < q.X + q.L; x++)
        {
            var c = img.Get(x, y);
            r += c.R; g += c.G; b += c.B;
        }
        long n = q.L * q.A;
        return new Cor((byte)(r / n), (byte)(g / n), (byte)(b / n));
    }

    private static byte Mistura(byte de, byte para, double a) => (byte)Math.Round(de + (para - de) * a);
}
