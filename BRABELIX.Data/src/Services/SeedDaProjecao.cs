namespace BRABELIX.Data.Services;

/// <summary>
/// As quatro premissas, com a ORIGEM de cada uma (<see cref="Premissa"/>), e o que mais a projeção
/// precisa para nascer. Pura, sem banco.
/// </summary>
public sealed record SeedDaProjecao(
    Premissa            PatrimonioInicial,
    Premissa            AporteMensal,
    Premissa            DespesaAnual,
    Premissa            InflacaoAnual,
    decimal             EtiquetadoForaDaProjecao,
    int                 MesesDeHistorico,
    IReadOnlyList<string> Ausencias,
    ForaDoHistorico     Fora,
    // O que MUDA NO MEIO do caminho, etiquetado pelo usuário. Vazio por padrão.
    IReadOnlyList<MudancaProgramada>? Mudancas = null,
    // Saldo de contrato em andamento, ano a ano — <c>[t]</c> é o saldo NO INÍCIO de t (t=1: o saldo
    // de hoje). Null: sem parcela de contrato, nada muda.
    IReadOnlyList<decimal>? SaldoContratadoNoInicio = null)
{
    /// <summary>Há base com movimento para amortever. Patrimônio zero é AUSENTE, não história.</summary>
    public bool TemHistorico => MesesDeHistorico > 0;

    /// <summary>Ajuste líquido do aporte mensal no ano <c>t</c> (t ≥ 1 = ano seguinte ao atual) — soma das
    /// mudanças programadas que vigoram no ano. Positivo: o aporte subiu; negativo: um valor alternativo saiu.</summary>
    public decimal AjusteDoAporteNoAno(int t) =>
        (Mudancas ?? Array.Empty<MudancaProgramada>()).Sum(m => m.AjusteNoAno(t));

    /// <summary>Saldo contratado do ano <c>t</c> (t ≥ 1 = ano seguinte ao atual) — o saldo NO
    /// INÍCIO de t: t=1 é o saldo de hoje. Além do horizonte, repete o último; sem saldos, zero.</summary>
    public decimal SaldoContratadoNoAno(int t)
    {
        var s = SaldoContratadoNoInicio;
        // The Count > 0 test must come first, because with an empty list Math.Clamp would get max
        // -1 below min 0 and throw. With three balances, t=1 reads [0], t=3 reads [2], t=7 also
        // reads [2], and t=0 or a negative t falls back to [0], today's balance.
        return s is { Count: > 0 } ? s[Math.Clamp(t - 1, 0, s.Count - 1)] : 0m;
    }

    /// <summary>A DespesaAnual-alvo no fim do horizonte: a <c>DespesaAnual</c> menos a soma das
    /// <see cref="MudancaProgramada.SaiDaDespesaAnual"/> de quem já saiu até o ano <c>anos</c>,
    /// nunca abaixo de zero.</summary>
    public decimal DespesaAlvoNoHorizonte(int anos) =>
        Math.Max(0m, DespesaAnual.Valor -
            (Mudancas ?? Array.Empty<MudancaProgramada>()).Where(m => m.SaiuNoAno(anos)).Sum(m => m.SaiDaDespesaAnual));
}
