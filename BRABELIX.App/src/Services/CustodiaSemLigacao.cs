namespace BRABELIX.App.Services;

/// <summary>
/// Uma custódia da base que não está ligada a nenhuma posse. Traz a conta, o número de ativos,
/// o custo e a data.
/// </summary>
public sealed record CustodiaSemLigacao(
    long ContaId,
    string Conta,
    int Ativos,
    decimal Custo,
    string Data);
