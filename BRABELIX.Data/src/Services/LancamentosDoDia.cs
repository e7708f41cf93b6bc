namespace BRABELIX.Data.Services;

/// <summary>Quantos lançamentos entraram no dia e o total somado deles.</summary>
public sealed record LancadosDoDia(int Quantos, decimal Total);

/// <summary>Um lançamento do dia: conta, moeda e se é parcela.</summary>
public sealed record LancamentoDoDia(
    long Id,
    string Descricao,
    decimal Valor,
    string Conta,
    string Moeda,
    bool EhParcela);
