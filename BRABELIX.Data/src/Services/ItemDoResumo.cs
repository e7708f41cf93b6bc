namespace BRABELIX.Data.Services;

/// <summary>
/// Um item do resumo do mês — nome e valor. Só leitura.
/// </summary>
public sealed record ItemDoResumo(
    string Nome,
    decimal Valor
);
