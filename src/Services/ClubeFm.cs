namespace KitConverter.Services;

/// <summary>Clube do banco FM: a ordem é a posição no catálogo (os mais conhecidos primeiro).</summary>
public sealed record ClubeFm(string Id, string Nome, string Pais, string Liga, int Ordem);

/// <summary>Clube sugerido para um nome de pasta, com a nota da semelhança (0 a 1).</summary>
public sealed record Sugestao(ClubeFm Clube, double Nota);
