namespace KitConverter.Services;

/// <summary>
/// Textura de tecido: uma malha periódica de 4 px mais uma irregularidade suave,
/// aplicadas só aos pixels marcados como roupa.
/// </summary>
public static class Tecido
{
    private const double Malha = 0.07;
    private const double Irregular = 0.025;

    public static void Aplicar(Imagem kit, bool[] roupa)
    {
        int w = kit.Largura, h = kit.Altura;
        // Each row is written only by its own iteration, so the parallel rows never touch the same
        // pixels. Alpha is reset to 255.
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                if (!roupa[y * w + x]) continue;
                // The multiplier stays near 1. Malha * Ponto stays within about ±0.07, and the
                // noise adds ±0.025 with a 24-pixel period.
                double c = 1d + Malha * Ponto(x, y) + Irregular * Ruido(x / 24d, y / 24d);
                var d = kit.Get(x, y);
                kit.Set(x, y, new Cor(B(d.R * c), B(d.G * c), B(d.B * c)));
            }
        });
    }

    // Malha de 4x4 px, com as carreiras deslocadas a cada 4 colunas
    static double Ponto(int x, int y)
    {
        double fibra = (x % 4 + 0.5) / 4;
        // x / 4 % 2 * 2 shifts the courses by 2 rows in every other 4-column block, which staggers
        // the weave.
        double carreira = ((y + x / 4 % 2 * 2) % 4 + 0.5) / 4;
        double ida = Math.Abs(fibra - 0.5) * 2;
        double seno = Math.Cos((carreira + ida * 0.5) * Math.PI * 2);
        return 0.6 * seno - 0.4 * ida + 0.2;
    }

    // Ruído de valor: interpolação suave dos hashes nos vértices
    static double Ruido(double x, double y)
    {
        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        double fx = x - x0, fy = y - y0;
        // Smoothstep 3t² - 2t³ makes the noise slope zero at the grid vertices, so no seams are
        // visible.
        fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
        double a = Hash(x0, y0), b = Hash(x0 + 1, y0), c = Hash(x0, y0 + 1), d = Hash(x0 + 1, y0 + 1);
        return (a + (b - a) * fx) * (1 - fy) + (c + (d - c) * fx) * fy;
    }

    static double Hash(int x, int y)
    {
        int h = x * 374761393 + y * 668265263;
        h = (h ^ (h >>> 13)) * 1274126177;
        // The unsigned hash is divided by uint.MaxValue, which maps it into the range [-1, 1].
        return ((uint)(h ^ (h >>> 16)) / 4294967295.0) * 2 - 1;
    }

    static byte B(double v) => (byte)Math.Clamp(Math.Round(v), 0, 255);
}
