/*
 * Declares an immutable positional record; two instances are equal only when every field matches.
 */
namespace BRABELIX.App.Services;

/// <summary>
/// The last two parameters are optional and default to false and null; Ultima and Proxima are plain
/// strings.
/// </summary>
public sealed record RecorrenteSugerido(
    string Chave,
    long ContaId,
    string Conta,
    string Descricao,
    long? CategoriaId,
    string Categoria,
    decimal ValorMedio,
    decimal Menor,
    decimal Maior,
    int DiaTipico,
    int Ocorrencias,
    string Ultima,
    string Proxima,
    bool ValorVaria = false,
    string? CategoriaCodigo = null);
