/*
 * Samples a BGRA Imagem at fractional coordinates and returns a Cor. It uses the 2x2 neighbours
 * with bilinear weights or the 4x4 neighbours with cubic weights. Both paths add weighted channels
 * into a four-slot stack buffer through Somar. Fechar then rounds and clamps the sums and reorders
 * them into R, G, B, A.
 */
using System.Runtime.CompilerServices;

namespace KitConverter.Services;

/// <summary>
/// Reamostragem de imagens: bicúbico para escalonamento
/// e bilinear para os deslocamentos fracionários.
/// </summary>
public static class Amostrar
{
    public static Cor Bilinear(Imagem img, double x, double y)
    {
        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        double fx = x - x0, fy = y - y0;
        Span<double> acc = stackalloc double[4];
        for (int j = 0; j < 2; j++)
        for (int i = 0; i < 2; i++)
        {
            // The four corner weights add up to 1. With fx = 0.25 and fy = 0, the left pair gets
            // 0.75 and the right pair 0.25.
            double peso = (i == 0 ? 1 - fx : fx) * (j == 0 ? 1 - fy : fy);
            Somar(img, x0 + i, y0 + j, peso, acc);
        }
        return Fechar(acc);
    }

    public static Cor Bicubica(Imagem img, double x, double y)
    {
        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        double fx = x - x0, fy = y - y0;
        Span<double> wx = stackalloc double[4], wy = stackalloc double[4];
        Pesos(fx, wx);
        Pesos(fy, wy);
        Span<double> acc = stackalloc double[4];
        for (int j = 0; j < 4; j++)
        for (int i = 0; i < 4; i++)
            Somar(img, x0 - 1 + i, y0 - 1 + j, wx[i] * wy[j], acc);
        return Fechar(acc);
    }

    // Núcleo cúbico com a = -0.75
    private static void Pesos(double t, Span<double> w)
    {
        // Kernel weights for the distances t+1, t and 1-t. The fourth weight is 1 minus the rest,
        // so all four sum to 1. At t = 0 the weights are 0, 1, 0, 0.
        const double a = -0.75;
        double t1 = t + 1, t2 = t, t3 = 1 - t;
        w[0] = ((a * t1 - 5 * a) * t1 + 8 * a) * t1 - 4 * a;
        w[1] = ((a + 2) * t2 - (a + 3)) * t2 * t2 + 1;
        w[2] = ((a + 2) * t3 - (a + 3)) * t3 * t3 + 1;
        w[3] = 1 - w[0] - w[1] - w[2];
    }

    private static void Somar(Imagem img, int x, int y, double w, Span<double> acc)
    {
        // Clamping repeats the edge pixels for samples that fall outside the image.
        x = Math.Clamp(x, 0, img.Largura - 1);
        y = Math.Clamp(y, 0, img.Altura - 1);
        int i = (y * img.Largura + x) * 4;
        acc[0] += img.Px[i] * w;
        acc[1] += img.Px[i + 1] * w;
        acc[2] += img.Px[i + 2] * w;
        acc[3] += img.Px[i + 3] * w;
    }

    /// <summary>
    /// acc holds B, G, R, A in Px order, so indices 2, 1, 0, 3 give R, G, B, A. Cubic weights can
    /// be negative or overshoot, so each sum is clamped to 0..255.
    /// </summary>
    private static Cor Fechar(Span<double> acc) => new(B(acc[2]), B(acc[1]), B(acc[0]), B(acc[3]));
    private static byte B(double v) => (byte)Math.Clamp(Math.Round(v), 0, 255);
}
