namespace BRABELIX.Import.Avenue;

/// <summary>
/// A posição em 31/12 de um ano-calendário na Avenue: os ativos e o saldo de caixa em dólar,
/// lidos do «Relatório Anual de Encerramento de Posição».
/// </summary>
public sealed record PosicaoAnualAvenue(
    int Ano,
    string Arquivo,
    decimal? SaldoCaixaUsd,
    IReadOnlyList<AtivoAnualAvenue> Ativos)
{
    /// <summary>Dia de encerramento do ano-calendário — a data a que a posição se refere.</summary>
    public string DataIso => $"{Ano}-12-31";
}
