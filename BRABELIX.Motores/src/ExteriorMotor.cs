using BRABELIX.Contracts;

namespace BRABELIX.Motores;

/// <summary>Motor ExteriorMotor (M05). Renda no exterior, apuração anual (Lei 14.754/2023). Depende apenas de BRABELIX.Contracts.</summary>
public sealed class ExteriorMotor : IMotorExterior
{
    /// <summary>
    /// Apuração ANUAL do exterior (Lei 14.754/2023).
    /// Com aplicações informadas, fecha o ano somando cada aplicação e compensando o
    /// saldo de perda anterior; sem elas, apura o cenário sintético.
    /// </summary>
    public ResultadoExterior Apurar(CenarioExterior c)
    {
        // Conta não remunerada: nada a apurar aqui.
        if (c.CustodiaConta == M05CustodiaConta.nao_remunerada)
        {
            // All six figures are zero, including the loss carried forward, so a carried loss is
            // not passed on through this path.
            return new ResultadoExterior(0m, 0m, 0m, 0m, 0m, 0m);
        }

        // A null or empty application list falls through to the synthetic single-gain calculation
        // below.
        if (c.Aplicacoes is { Count: > 0 } aplicacoes)
        {
            // O saldo de perda anterior é obrigatório: sem ele, a perda do exercício
            // anterior seria tributada.
            if (c.PerdaAcumuladaAnterior is not decimal perdaAnterior)
            {
                throw new ArgumentException(
                    "Apuração anual sem o SALDO DE PERDA de anos anteriores. A Lei 14.754/2023, "
                    + "art. 9º, §2º, manda transportar perdas não compensadas para períodos "
                    + "posteriores — informe o saldo (0 se nunca houve perda).",
                    nameof(CenarioExterior.PerdaAcumuladaAnterior));
            }
            return ApurarPorAplicacao(aplicacoes, perdaAnterior);
        }

        decimal ganhoBrl = c.GanhoMoedaOrigem;

        // Synthetic path: 15% of the gain, with no rounding and no loss offset.
        var impostoDevido = ganhoBrl * 0.15m;

        // Example with a gain of 1000: domiciliary gives 0, a lower specific rate gives 100, and
        // otherwise 300 before the 15% cap cuts it to 150.
        decimal tetoDeducao = c.ImpostoEstrangeiro switch
        {
            M05ImpostoEstrangeiro.zero => 0m,
            M05ImpostoEstrangeiro.ate_15pct => ganhoBrl * 0.10m,
            _ => ganhoBrl * 0.30m
        };

        // A dedução respeita o limite de 15% do rendimento.
        var deducao = Math.Min(tetoDeducao, ganhoBrl * 0.15m);
        // With the cap at 15%, the deduction can at most cancel the tax, so the amount due never
        // goes negative.
        var aPagar = Math.Max(0m, impostoDevido - deducao);

        return new ResultadoExterior(ganhoBrl, deducao, aPagar, ganhoBrl, 0m, 0m);
    }

    private static ResultadoExterior ApurarPorAplicacao(
        IReadOnlyList<AplicacaoExterior> apps, decimal perdaAnterior)
    {
        decimal somaRendimentoBrl = 0m;
        decimal deducaoTotal = 0m;
        foreach (var a in apps)
        {
            // A conversão é pela PTAX de venda do dia do fato gerador: sem a data, não há apuração.
            if (string.IsNullOrWhiteSpace(a.DataFatoGerador))
            {
                throw new ArgumentException(
                    "Aplicação no exterior sem DATA DO FATO GERADOR. A IN 2.180 converte pela "
                    + "PTAX de venda DAQUELE dia — sem a data, não há como saber se a cotação "
                    + "informada é a devida.", nameof(AplicacaoExterior.DataFatoGerador));
            }
            // Conversão em Reais pela PTAX de venda, arredondada em 4 casas.
            var rendimentoBrlA = Round4(a.RendimentoMoedaOrigem * a.CotacaoPtaxVenda);
            somaRendimentoBrl += rendimentoBrlA;
        }

        // Deduções são decididas em função do RESULTADO TOTAL do ano, pela mesma
        // matemática do detalhamento por aplicação.
        foreach (var d in DeducaoPorAplicacao(apps, perdaAnterior))
        {
            deducaoTotal += d.Deduzivel;
        }

        decimal baseTributavelBrl;
        decimal perdaGeradaPeriodo;
        // A negative year adds its loss to the carried balance: with 100 carried and -40 for the
        // year, the new balance is 140.
        if (somaRendimentoBrl < 0m)
        {
            baseTributavelBrl = 0m;
            perdaGeradaPeriodo = perdaAnterior - somaRendimentoBrl;
        }
        else
        {
            // The carried loss is used first: with 1000 of gains and 300 carried, 700 is taxed and
            // no loss remains.
            baseTributavelBrl = Math.Max(0m, somaRendimentoBrl - perdaAnterior);
            perdaGeradaPeriodo = Math.Max(0m, perdaAnterior - somaRendimentoBrl);
        }

        var impostoDevidoBrl = Round2(0.15m * baseTributavelBrl);
        // Total deductions can never exceed the tax owed for the year, so the remaining amount is
        // at least zero before rounding.
        deducaoTotal = Math.Min(deducaoTotal, impostoDevidoBrl);
        var restantePagar = Math.Max(0m, impostoDevidoBrl - Round2(deducaoTotal));

        return new ResultadoExterior(
            baseTributavelBrl,
            Round2(deducaoTotal),
            restantePagar,
            baseTributavelBrl,
            0m,
            perdaGeradaPeriodo);
    }

    /// <summary>
    /// Detalha, POR APLICAÇÃO, a dedução do ano de que <see cref="ApurarPorAplicacao"/>
    /// é a composição fechada.
    /// </summary>
    /// <remarks>
    /// O teto de cada aplicação é o menor entre 15% do seu rendimento e a parte do imposto
    /// do ano que ela acrescenta (imposto com ela menos imposto sem ela).
    /// </remarks>
    public static IReadOnlyList<DeducaoExterior> DeducaoPorAplicacao(
        IReadOnlyList<AplicacaoExterior> apps, decimal perdaAnterior)
    {
        // Mesma conversão do ApurarPorAplicacao.
        var rendimentoBrl = apps
            .Select(a => Round4(a.RendimentoMoedaOrigem * a.CotacaoPtaxVenda))
            .ToList();

        // A negative yearly sum owes nothing; otherwise 15% is charged on whatever exceeds the
        // carried loss.
        decimal ImpostoDevido(decimal somaDoAno)
            => somaDoAno < 0m
                ? 0m
                : Round2(0.15m * Math.Max(0m, somaDoAno - perdaAnterior));

        var somaRendimentoBrl = rendimentoBrl.Sum();
        var impostoDevidoBrl = ImpostoDevido(somaRendimentoBrl);

        var detalhes = new List<DeducaoExterior>(apps.Count);
        for (var i = 0; i < apps.Count; i++)
        {
            var app = apps[i];
            decimal ImpostoDevidoSequencial(decimal ganho)
            {
                // Recomputes the year with only this application's gain replaced, leaving all
                // others unchanged.
                var soma = somaRendimentoBrl - rendimentoBrl[i] + ganho;
                return ImpostoDevido(soma);
            }
            // Negative results have a zero cap, so a losing application never deducts.
            var tetoQuinze = Round2(0.15m * Math.Max(0m, rendimentoBrl[i]));
            // A aplicação "entra por último": o teto que ela ganha é o que ela acrescenta
            // ao imposto do ano.
            var tetoComESem = Math.Max(0m, impostoDevidoBrl - ImpostoDevidoSequencial(0m));
            var teto = Math.Min(tetoQuinze, tetoComESem);
            var imposto = Math.Max(0m, app.ImpostoPagoExterior);
            // Imposto reembolsável não deduz; o demais deduz até o teto.
            var deduzivel = app.Reembolsavel ? 0m : Math.Min(imposto, teto);
            detalhes.Add(new DeducaoExterior(
                rendimentoBrl[i], imposto, tetoQuinze, tetoComESem, teto, deduzivel, app.Reembolsavel));
        }
        return detalhes;
    }

    private static decimal Round4(decimal v) => Math.Round(v, 4, MidpointRounding.AwayFromZero);
    private static decimal Round2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}

/// <summary>
/// A dedução de uma aplicação no exterior, decomposta.
/// </summary>
/// <param name="RendimentoBrl">Ganho da aplicação convertido em Reais pela PTAX de venda do dia.</param>
/// <param name="ImpostoPagoBrl">Imposto pago no exterior, em Reais.</param>
/// <param name="TetoQuinze">Teto de 15% do rendimento da aplicação.</param>
/// <param name="TetoComESem">Parte do imposto do ano que a aplicação acrescenta.</param>
/// <param name="Teto">O menor dos dois tetos — o que de fato limita.</param>
/// <param name="Deduzivel">O que reduz o imposto da aplicação: o pago, limitado ao teto, salvo reembolso.</param>
/// <param name="Reembolsavel">Se o imposto pago no exterior é reembolsável.</param>
public sealed record DeducaoExterior(
    decimal RendimentoBrl,
    decimal ImpostoPagoBrl,
    decimal TetoQuinze,
    decimal TetoComESem,
    decimal Teto,
    decimal Deduzivel,
    bool Reembolsavel);
