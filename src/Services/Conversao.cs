namespace KitConverter.Services;

/// <summary>
/// Opções da conversão de kits do FM para o padrão do site.
/// </summary>
public sealed class OpcoesConversao
{
    /// <summary>
    /// Fraction used to darken the collar; starts at 0.45.
    /// </summary>
    public double EscurecerGola { get; set; } = 0.45;
    public bool AssinaturaSite { get; set; } = true;
    /// <summary>
    /// When null, no fixed background colour is set by these options.
    /// </summary>
    public Cor? CorFundo { get; set; }
    public Cor? CorCamisa { get; set; }
    public bool GolaPolo { get; set; }
    public int? Gola { get; set; }
    public Imagem? ImagemAssinatura { get; set; }
    public bool Tecido { get; set; }
}

/// <summary>
/// Resultado de uma conversão: o kit, as cores de fundo e da gola e, quando houver, as imagens
/// sem gola e dos pés.
/// </summary>
public sealed record ResultadoConversao(Imagem Kit, Cor CorFundo, Cor CorGola, Imagem? SemGola, Imagem? Pes);
