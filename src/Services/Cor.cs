/*
 * Eight-bit RGBA colour that converts to and from six-digit hex and to a WPF Color.
 */
using System.Windows.Media;

namespace KitConverter.Services;

/// <summary>
/// Cor em 8 bits por canal, com conversões para WPF e hex.
/// </summary>
public readonly record struct Cor(byte R, byte G, byte B, byte A = 255)
{
    public static Cor Hex(string hex)
    {
        // Only the first six digits are read, so alpha stays 255. Fewer than six digits throws.
        hex = hex.Trim().TrimStart('#');
        return new Cor(
            Convert.ToByte(hex[..2], 16),
            Convert.ToByte(hex[2..4], 16),
            Convert.ToByte(hex[4..6], 16));
    }

    public string ParaHex() => $"#{R:X2}{G:X2}{B:X2}";

    public Cor Escurecer(double fator) => new(
        (byte)Math.Round(R * fator), (byte)Math.Round(G * fator), (byte)Math.Round(B * fator), A);

    public Color ParaWpf() => Color.FromArgb(A, R, G, B);
}
