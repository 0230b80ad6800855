namespace KitConverter.Services;

/// <summary>
/// Destino FM24: o mesmo layout do FM26, no tamanho do FM24.
/// </summary>
public static class Fm24
{
    public static Imagem Converter(Imagem fm26) => fm26.Redimensionar(1024, 1024);
}
