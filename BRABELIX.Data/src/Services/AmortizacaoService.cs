using BRABELIX.Data.Infra;

namespace BRABELIX.Data.Services;

/// <summary>Uma parcela do plano de amortização. <paramref name="Juros"/>, <paramref name="Amortizacao"/>,
/// <paramref name="Valor"/> e <paramref name="SaldoDevedor"/> em reais.</summary>
public sealed record ParcelaCalculada(int Numero, decimal Juros, decimal Amortizacao, decimal Valor, decimal SaldoDevedor);

/// <summary>
/// Gera o plano de amortização de um empréstimo pelos sistemas SAC (amortização constante — saldo zera
/// exatamente na última parcela) e Price (prestação constante). Taxa mensal; tudo em moeda corrente
/// arredondada a centavos.
/// </summary>
public sealed class AmortizacaoService
{
    private readonly TimedExecutor _timing;
    public AmortizacaoService(TimedExecutor? timing = null) => _timing = timing ?? new TimedExecutor(null);

    public IReadOnlyList<ParcelaCalculada> Gerar(decimal principal, decimal taxaMensal, int prazo, string sistema)
        => _timing.Run("Amortizacao.Gerar", () =>
        {
            if (prazo <= 0) throw new ArgumentOutOfRangeException(nameof(prazo), "O prazo (nº de parcelas) deve ser positivo.");
            if (taxaMensal < 0) throw new ArgumentOutOfRangeException(nameof(taxaMensal), "A taxa mensal não pode ser negativa.");
            // Any value other than "sac", in any letter case, selects Price.
            return sistema.ToLowerInvariant() == "sac" ? Sac(principal, taxaMensal, prazo) : Price(principal, taxaMensal, prazo);
        });

    private static IReadOnlyList<ParcelaCalculada> Sac(decimal p, decimal i, int n)
    {
        var lista = new List<ParcelaCalculada>();
        // Rounded once, so with p = 100 and n = 3 amort is 33.33 and the last installment takes
        // 33.34.
        decimal amort = Round2(p / n), saldo = p;
        for (int k = 1; k <= n; k++)
        {
            decimal juros = Round2(saldo * i);
            decimal a = (k == n) ? saldo : amort; // última zera o saldo sem resíduo
            saldo = Round2(saldo - a);
            lista.Add(new ParcelaCalculada(k, juros, a, Round2(a + juros), saldo));
        }
        return lista;
    }

    private static IReadOnlyList<ParcelaCalculada> Price(decimal p, decimal i, int n)
    {
        // A zero rate would make fator - 1 zero and divide by zero. Without interest, a constant
        // payment equals a constant amortization, so SAC yields the same plan.
        if (i == 0) return Sac(p, 0m, n);
        decimal fator = Pow(1 + i, n);
        // E.g. p = 1000, i = 0.01, n = 12: fator ≈ 1.126825, pmt = 88.85.
        decimal pmt = Round2(p * i * fator / (fator - 1));
        var lista = new List<ParcelaCalculada>();
        decimal saldo = p;
        for (int k = 1; k <= n; k++)
        {
            decimal juros = Round2(saldo * i);
            // The last installment takes the whole remaining balance, so its payment may differ
            // from pmt by the accumulated rounding cents.
            decimal amort = (k == n) ? saldo : Round2(pmt - juros);
            decimal valor = (k == n) ? Round2(amort + juros) : pmt;
            saldo = Round2(saldo - amort);
            lista.Add(new ParcelaCalculada(k, juros, amort, valor, saldo));
        }
        return lista;
    }

    private static decimal Pow(decimal b, int e) { decimal r = 1m; for (int i = 0; i < e; i++) r *= b; return r; }
    private static decimal Round2(decimal v) => decimal.Round(v, 2, MidpointRounding.AwayFromZero);
}
