using KitConverter.Services;

namespace KitConverter;

// Perfil de conversão: de que jogo vem a textura (origem) e pra qual FM ela vai (destino).
public sealed record Perfil(string Id, string Nome, string Origem, string Destino)
{
    public override string ToString() => Nome;
    public bool ParaFm24 => Destino is "FM24";
    public bool DeFm26 => Origem is "FM26";

    // Converte o resultado (já nas dimensões/formato do FM26) para o formato do destino
    public Imagem Final(Imagem fm26) => ParaFm24 ? Fm24.Converter(fm26) : fm26;
}

public static class Perfis
{
    /// <summary>
    /// The first entry acts as the default, both in Configuracao.Perfil and in Atual.
    /// </summary>
    public static readonly List<Perfil> Todos =
    [
        new("pes21-fm26", "PES 21 → FM26", "PES 2021", "FM26"),
    ];

    /// <summary>
    /// An unknown or removed profile Id saved in the config quietly falls back to the first
    /// profile.
    /// </summary>
    public static Perfil Atual => Todos.FirstOrDefault(p => p.Id == Configuracao.Atual.Perfil) ?? Todos[0];
}
