/*
 * Immutable records for panel data: a per-company cash and monthly-flow entry, and a due-items
 * summary with a shared empty default.
 */
namespace BRABELIX.App.Services;

public sealed record EmpresaNoPainel(long PessoaId, string Nome, decimal Caixa, int Contas, FluxoDoMes Mes);

public sealed record ContasAVencerNoPainel(
    IReadOnlyList<VencimentoNoPainel> Itens,
    decimal APagar,
    decimal AReceber,
    int Dias,
    VencimentoNoPainel? Proximo)
{
    /// <summary>
    /// Shared empty summary with no items, zero totals and no Proximo, but Dias still 15 rather
    /// than 0.
    /// </summary>
    public static readonly ContasAVencerNoPainel Vazio = new(Array.Empty<VencimentoNoPainel>(), 0m, 0m, 15, null);
}
