/*
 * Immutable value record bundling two ids, three counts and two decimal totals.
 */
namespace BRABELIX.Import.Planilha;

public sealed record ResultadoDaPlanilha(long OrigemId,
    long ContaId,
    int Lancamentos,
    int Meses,
    int Repetidas,
    decimal Receitas,
    decimal Despesas);
