/*
 * Draws a collar onto a kit image from a shape stored in embedded PNGs. An index read once from
 * golas.txt gives the collar frame and the supersampling factor, and maps each collar number to a
 * file. Carregar loads that file as 16-bit RGB and caches it. Aplicar maps kit pixels back into
 * the frame, classifies each subsample by its blue channel and blends the result over the kit.
 * Clean subsamples take colour from the pes image at coordinates stored in red and green; collar
 * subsamples take corDentro.
 */
using System.Collections.Concurrent;
using System.IO;

namespace KitConverter.Services;

/// <summary>
/// Uma gola do jogo: a forma vinda dos dados originais.
/// Cada pixel dentro da forma diz se é limpo (bilinear do pes.png) ou gola (a cor
/// recebida em corDentro). A fração de amostras cobertas dá as bordas macias.
/// </summary>
public sealed class GolaModelo
{
    /// <summary>
    /// Results are kept per collar number for the life of the process, including null for a model
    /// that could not be loaded.
    /// </summary>
    private static readonly ConcurrentDictionary<int, GolaModelo> Cache = new();

    private const double OrigX0 = 468d;
    private const double OrigX1 = 560.7;
    private const double OrigY0 = 552.7;
    private const double OrigY1 = 642d;
    private const double AlvoX0 = 474d;
    private const double AlvoX1 = 555d;
    private const double AlvoY0 = 558d;
    private const double AlvoY1 = 635d;

    // golas.txt: a primeira linha traz o quadro da gola (x0, y0, largura, altura,
    // supersampling) e as seguintes, colarinho=gola.
    private static (int X0, int Y0, int Largura, int Altura, int Ss, Dictionary<int, string> Golas)? LerIndice()
    {
        using var arq = Abrir("golas.txt");
        if (arq == null) return null;
        var linhas = new StreamReader(arq).ReadToEnd()
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The text after '=' on the first line must be five comma-separated integers. A value that
        // does not parse throws.
        var g = linhas[0].Split('=')[1].Split(',').Select(int.Parse).ToArray();

        var golas = new Dictionary<int, string>();
        foreach (var l in linhas.Skip(1))
        {
            var p = l.Split('=');
            // Malformed lines are skipped. The collar value becomes a three-digit zero-padded file
            // name, so 7 gives 007.png.
            if (p.Length == 2 && int.TryParse(p[0], out int colar) && int.TryParse(p[1], out int gola))
                golas[colar] = $"{gola:000}.png";
        }
        return (g[0], g[1], g[2], g[3], g[4], golas);
    }
    private static readonly Lazy<(int X0, int Y0, int Largura, int Altura, int Ss, Dictionary<int, string> Golas)?> Indice = new(LerIndice);

    public static IReadOnlyList<int> Modelos =>
        Indice.Value?.Golas.Keys.OrderBy(n => n).ToList() ?? [];

    private static Stream? Abrir(string nome) =>
        typeof(GolaModelo).Assembly.GetManifestResourceStream("golas/" + nome);

    private readonly ushort[] _px;
    private readonly int _x0, _y0, _w, _h, _ss;

    private GolaModelo(ushort[] px, int x0, int y0, int w, int h, int ss)
    {
        (_px, _x0, _y0, _w, _h, _ss) = (px, x0, y0, w, h, ss);
    }

    public static GolaModelo? Carregar(int modelo) => Cache.GetOrAdd(modelo, n =>
    {
        if (Indice.Value is not { } ix) return null;
        // A number missing from the index falls back to the file of collar 1.
        if (!ix.Golas.TryGetValue(n, out var nome) && !ix.Golas.TryGetValue(1, out nome))
            return null;
        using var s = Abrir(nome);
        if (s == null) return null;
        var f = new System.Windows.Media.Imaging.FormatConvertedBitmap(
            System.Windows.Media.Imaging.BitmapFrame.Create(s,
                System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad),
            System.Windows.Media.PixelFormats.Rgb48, null, 0);
        // The image must be exactly the frame size times Ss on both axes, otherwise the model is
        // rejected.
        if (f.PixelWidth != ix.Largura * ix.Ss || f.PixelHeight != ix.Altura * ix.Ss) return null;
        var px = new ushort[f.PixelWidth * f.PixelHeight * 3];
        // The stride is the width times 6 bytes: three 16-bit channels per pixel.
        f.CopyPixels(px, f.PixelWidth * 6, 0);
        return new GolaModelo(px, ix.X0, ix.Y0, ix.Largura, ix.Altura, ix.Ss);
    });

    public void Aplicar(Imagem kit, Imagem pes, Cor corDentro)
    {
        // Scale from original to target is about 1.144 horizontally (92.7 / 81) and 1.160
        // vertically (89.3 / 77).
        const double Sb = (OrigX1 - OrigX0) / (AlvoX1 - AlvoX0);
        const double Sd = (OrigY1 - OrigY0) / (AlvoY1 - AlvoY0);

        int c = _w * _ss, dd = _h * _ss;
        // The frame edges are mapped into kit coordinates and widened by one pixel on each side to
        // catch partly covered pixels.
        int x0 = (int)Math.Floor(AlvoX0 + (_x0 - OrigX0) / Sb) - 1;
        int x1 = (int)Math.Ceiling(AlvoX0 + (_x0 + _w - OrigX0) / Sb) + 1;
        int y0 = (int)Math.Floor(AlvoY0 + (_y0 - OrigY0) / Sd) - 1;
        int y1 = (int)Math.Ceiling(AlvoY0 + (_y0 + _h - OrigY0) / Sd) + 1;

        for (int y = Math.Max(0, y0); y < Math.Min(kit.Altura, y1); y++)
        for (int x = Math.Max(0, x0); x < Math.Min(kit.Largura, x1); x++)
        {
            double r = 0, g = 0, b = 0, peso = 0;
            // Supersampling 4x4: 16 amostras por pixel.
            for (int sy = 0; sy < 4; sy++)
            for (int sx = 0; sx < 4; sx++)
            {
                double cx = OrigX0 + (x + (sx + 0.5) / 4 - AlvoX0) * Sb;
                double cy = OrigY0 + (y + (sy + 0.5) / 4 - AlvoY0) * Sd;
                // Truncates to a cell of the supersampled frame, with Ss cells per original unit.
                int gx = (int)((cx - _x0) * _ss), gy = (int)((cy - _y0) * _ss);
                if (gx < 0 || gy < 0 || gx >= c || gy >= dd) continue;
                int i = (gy * c + gx) * 3;
                var cor = _px[i + 2];
                Cor dentro;
                // Red and green hold pes coordinates in sixteenths of a pixel, so 160 means 10.0.
                if (cor > 60000) // limpo: amostra do pes.png
                    dentro = Amostrar.Bilinear(pes, _px[i] / 16.0, _px[i + 1] / 16.0);
                else if (cor > 30000 && cor < 40000) dentro = corDentro; // gola
                else continue;
                r += dentro.R; g += dentro.G; b += dentro.B; peso += 1;
            }
            if (peso == 0) continue;
            var original = kit.Get(x, y);
            // r sums only the covered samples, so r / 16 is the mean colour times the coverage a.
            // With 8 samples of red 200 over an original red of 50, a = 0.5 and the result is 100
            // + 25 = 125.
            double a = peso / 16.0;
            kit.Set(x, y, new Cor(
                (byte)Math.Round(r / 16 + original.R * (1 - a)),
                (byte)Math.Round(g / 16 + original.G * (1 - a)),
                (byte)Math.Round(b / 16 + original.B * (1 - a))));
        }
    }
}
