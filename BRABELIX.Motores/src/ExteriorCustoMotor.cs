using BRABELIX.Contracts;

namespace BRABELIX.Motores;

/// <summary>
/// Ganho no exterior — posição em aberto apurada por MÉDIA PONDERADA DO CUSTO.
/// PURA: a sequência de movimentos entra, a posição e os ganhos de cada venda saem —
/// sem tabela hardcoded e sem I/O.
/// </summary>
public static class ExteriorCustoMotor
{
    // O tipo do movimento é o texto informado: "aporte" e "alienacao".
    public const string Aporte = "aporte";
    public const string Alienacao = "alienacao";

    /// <summary>A posição por custo médio, a partir da data de cada movimento. Os movimentos são
    /// ordenados pela data; os empates preservam a ordem em que chegaram.</summary>
    public static PosicaoExteriorPorCusto Posicao(IReadOnlyList<MovimentoExterior> movimentos)
    {
        decimal quantidade = 0m;
        decimal custo = 0m;
        var alienacoes = new List<AlienacaoExteriorApurada>();

        // Dates are compared as ordinal strings, so they must share a sortable format such as
        // yyyy-MM-dd. The OrderBy sort is stable, so same-day moves keep their input order.
        foreach (var m in movimentos.OrderBy(x => x.Data, StringComparer.Ordinal))
        {
            // Quantidade zero ou negativa não é movimento — e daria divisão por zero abaixo.
            if (m.Quantidade <= 0m)
                throw new ArgumentException(
                    $"movimento de {m.Data} sem quantidade positiva ({m.Quantidade}) — o aporte e a alienação são em UNIDADES.",
                    nameof(movimentos));

            // Tipo is matched exactly and case-sensitively; any other text throws.
            switch (m.Tipo)
            {
                case Aporte:
                    quantidade += m.Quantidade;
                    custo += m.ValorBrl;
                    continue;
                case Alienacao:
                    // Selling the whole position is allowed; selling more than the position
                    // throws, so quantity never goes negative.
                    if (m.Quantidade > quantidade)
                        throw new ArgumentException(
                            $"alienação de {m.Quantidade:0.####} unidade(s) em {m.Data} com posição de {quantidade:0.####}: " +
                            "não se vende o que não se tem — lance o aporte (a compra) antes.",
                            nameof(movimentos));
                    break;
                default:
                    throw new ArgumentException(
                        $"tipo de movimento desconhecido: «{m.Tipo}» (esperado {Aporte} ou {Alienacao}).",
                        nameof(movimentos));
            }

            // Custo da parcela vendida pelo preço médio da posição antes da venda.
            decimal custoVendido = ArredondarCentavos(custo / quantidade * m.Quantidade);
            alienacoes.Add(new AlienacaoExteriorApurada(
                m.Data,
                m.Quantidade,
                m.ValorBrl,
                custoVendido,
                m.ValorBrl - custoVendido));

            quantidade -= m.Quantidade;
            // When the position is closed, the cost is reset so leftover rounding cents cannot
            // carry into the next purchase.
            custo = quantidade == 0m ? 0m : custo - custoVendido; // posição zerada = custo zerado
        }

        decimal ganho = 0m;
        foreach (var a in alienacoes) ganho += a.GanhoBrl;
        // Average cost is left unrounded and is zero for an empty position.
        return new PosicaoExteriorPorCusto(
            quantidade,
            custo,
            quantidade == 0m ? 0m : custo / quantidade,
            alienacoes,
            ganho);
    }

    // Arredonda para centavos do real, 0,5 para cima (AwayFromZero).
    private static decimal ArredondarCentavos(decimal v) =>
        Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
