/*
 * Stores an image as a flat BGRA byte array, four bytes per pixel in rows, and converts it to and
 * from WPF bitmaps and PNG files. Get and Set translate between that byte order and Cor's R, G, B,
 * A. Redimensionar scales either by block averaging or by bilinear sampling through Amostrar.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace KitConverter.Services;

/// <summary>
/// Imagem em BGRA de 8 bits por canal, com acesso direto aos pixels.
/// </summary>
public sealed class Imagem
{
    public int Largura { get; }
    public int Altura { get; }
    public byte[] Px { get; }

    public Imagem(int largura, int altura)
    {
        Largura = largura;
        Altura = altura;
        Px = new byte[largura * altura * 4];
    }

    public Imagem Copia()
    {
        var outra = new Imagem(Largura, Altura);
        Buffer.BlockCopy(Px, 0, outra.Px, 0, Px.Length);
        return outra;
    }

    public Cor Get(int x, int y)
    {
        // Offset of the pixel's blue byte. There is no bounds check beyond the array's own.
        int i = (y * Largura + x) * 4;
        return new Cor(Px[i + 2], Px[i + 1], Px[i], Px[i + 3]);
    }

    public void Set(int x, int y, Cor c)
    {
        int i = (y * Largura + x) * 4;
        Px[i] = c.B;
        Px[i + 1] = c.G;
        Px[i + 2] = c.R;
        Px[i + 3] = c.A;
    }

    public static Imagem Abrir(string caminho)
    {
        using var fs = File.OpenRead(caminho);
        // OnLoad reads all pixels before the stream is closed.
        return De(BitmapFrame.Create(fs, BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad));
    }

    public static Imagem De(BitmapSource fonte)
    {
        // Any source format is converted to Bgra32 so that the Px layout holds.
        var f = new FormatConvertedBitmap(fonte, PixelFormats.Bgra32, null, 0);
        var img = new Imagem(f.PixelWidth, f.PixelHeight);
        f.CopyPixels(img.Px, img.Largura * 4, 0);
        return img;
    }

    public BitmapSource ParaBitmap()
    {
        var b = BitmapSource.Create(Largura, Altura, 96, 96, PixelFormats.Bgra32, null,
            Px, Largura * 4);
        // Frozen so the bitmap can be used from other threads.
        b.Freeze();
        return b;
    }

    public void SalvarPng(string caminho)
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(ParaBitmap()));
        using var fs = File.Create(caminho);
        enc.Save(fs);
    }

    /// <summary>
    /// Quando o tamanho novo divide o atual, cada pixel novo é a média do bloco
    /// que cobre; quando não, interpola bilinear.
    /// </summary>
    public Imagem Redimensionar(int largura, int altura)
    {
        // Box averaging is used only for exact integer shrink factors on both axes. For example,
        // 512x512 to 256x256 gives 2x2 blocks with n = 4.
        if (Largura % largura == 0 && Altura % altura == 0 && Largura > largura)
        {
            int bx = Largura / largura, by = Altura / altura, n = bx * by;
            var m = new Imagem(largura, altura);
            for (int y = 0; y < altura; y++)
            for (int x = 0; x < largura; x++)
            {
                int sb = 0, sg = 0, sr = 0, sa = 0;
                for (int j = 0; j < by; j++)
                for (int i = 0; i < bx; i++)
                {
                    int o = ((y * by + j) * Largura + x * bx + i) * 4;
                    sb += Px[o]; sg += Px[o + 1]; sr += Px[o + 2]; sa += Px[o + 3];
                }
                int d = (y * largura + x) * 4;
                // Integer division truncates the mean.
                m.Px[d] = (byte)(sb / n);
                m.Px[d + 1] = (byte)(sg / n);
                m.Px[d + 2] = (byte)(sr / n);
                m.Px[d + 3] = (byte)(sa / n);
            }
            return m;
        }
        var r = new Imagem(largura, altura);
        double sx = (double)Largura / largura, sy = (double)Altura / altura;
        for (int y = 0; y < altura; y++)
        for (int x = 0; x < largura; x++)
            r.Set(x, y, Amostrar.Bilinear(this, (x + 0.5) * sx - 0.5, (y + 0.5) * sy - 0.5));
        return r;
    }
}
