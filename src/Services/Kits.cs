using System.IO;
using System.IO.Compression;

namespace KitConverter.Services;

/// <summary>Abre qualquer coisa que vire Imagem: .ftex/.bin do jogo ou imagem comum.</summary>
public static class Kits
{
    public static Imagem AbrirTextura(string caminho)
    {
        using (var fs = File.OpenRead(caminho))
        {
            Span<byte> cab = stackalloc byte[4];
            // Files are told apart by their first four bytes, "FTEX", not by extension. Shorter
            // files fall through to the ordinary image loader.
            if (fs.Read(cab) == 4 && cab[0] == 'F' && cab[1] == 'T' && cab[2] == 'E' && cab[3] == 'X')
                return Ftex.Abrir(caminho);
        }
        return Imagem.Abrir(caminho);
    }
}
