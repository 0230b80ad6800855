using System.Buffers.Binary;
using System.IO;
namespace KitConverter;

public sealed partial class KitPes
{
    static readonly byte[] AssinaturaPng = { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A };

    /// <summary>
    /// Largura e altura lidas do cabeçalho IHDR, sem decodificar a imagem; null quando o
    /// arquivo não é PNG ou não pode ser lido.
    /// </summary>
    static (int, int)? TamanhoPng(string arquivo)
    {
        // assinatura (8) + tamanho do chunk (4) + "IHDR" (4) + largura (4) + altura (4)
        var cab = new byte[24];
        try
        {
            using var fs = File.OpenRead(arquivo);
            if (fs.ReadAtLeast(cab, cab.Length, throwOnEndOfStream: false) < cab.Length) return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }

        if (!cab.AsSpan(0, 8).SequenceEqual(AssinaturaPng) || !cab.AsSpan(12, 4).SequenceEqual("IHDR"u8)) return null;
        return ((int)BinaryPrimitives.ReadUInt32BigEndian(cab.AsSpan(16)), (int)BinaryPrimitives.ReadUInt32BigEndian(cab.AsSpan(20)));
    }
}
