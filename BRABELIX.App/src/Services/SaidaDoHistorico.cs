namespace BRABELIX.App.Services;

/// <summary>
/// Uma saída já classificada: a conta e a data da saída, o seu valor e o seu histórico, e a
/// categoria em que ela estava.
/// </summary>
public sealed record SaidaDoHistorico(
    long ContaId,
    string Conta,
    string Data,
    decimal Valor,
    string Descricao,
    long? CategoriaId,
    string Categoria,
    string? CategoriaCodigo = null);
