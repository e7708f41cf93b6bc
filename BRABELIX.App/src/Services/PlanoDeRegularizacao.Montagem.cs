using System.Globalization;
using BRABELIX.Data.Services;
using BRABELIX.Motores;

namespace BRABELIX.App.Services;

/// <summary>
/// O que entra na tela «Demonstrativo de renda variável»: as linhas a pagar e as frases que as
/// explicam.
///
/// Os totais contam só as linhas que entram no total; o que não tem regra de vencimento, ou que falta
/// a taxa SELIC, aparece nas frases.
///
/// A mora é calculada nos meses que ainda não foram pagos, pela regra do SICALC
/// (<see cref="MoraDeDarf"/>, para os códigos de <see cref="CodigosComRegraDeVencimento"/>):
/// 0,33% por dia corrido de atraso (até 20%) e juros pela SELIC do mês seguinte ao vencimento até o
/// mês anterior ao pagamento, mais 1% no mês do pagamento (Lei 9.430/1996, art. 61).
///
/// Sobre o piso: um mês abaixo de R$ 10,00 e sem registro de pagamento soma ao DARF seguinte do mesmo
/// código e vence no prazo dele (Lei 9.430/1996, art. 68, § 1º).
/// </summary>
public sealed partial record PlanoDeRegularizacao(
    DateOnly DiaDoPagamento, IReadOnlyList<LinhaDoPlano> Linhas, IReadOnlyList<string> Frases)
{
    public const string Codigo6015 = "6015";

    /// <summary>
    /// Os códigos cuja regra de vencimento o BRABELIX conhece: são calculados e entram nos totais.
    /// Os outros mostram o valor do DARF e não a mora; a multa e os juros saem no SICALC.
    /// </summary>
    public static readonly IReadOnlySet<string> CodigosComRegraDeVencimento =
        new HashSet<string>(StringComparer.Ordinal) { Codigo6015, "0190", "4600" };

    /// <summary>
    /// A fixed culture keeps the amounts in Brazilian format whatever the machine's settings.
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>A porta onde buscar a SELIC: «Atualizar tudo», na barra do Início.</summary>
    public const string PortaDasTaxasPadrao = "«Atualizar tudo», no Início";

    /// <summary>A chave de um DARF: «darf-» seguido do identificador.</summary>
    public static string ChaveDoDarf(long darfId) => $"darf-{darfId}";

    /// <summary>O que entra no total, linha por linha, na ordem da lista.</summary>
    public IEnumerable<LinhaDoPlano> AReceber => Linhas.Where(l => l.EntraNoTotal);

    public decimal TotalPrincipal => AReceber.Sum(l => l.Principal);
    public decimal TotalMulta => AReceber.Sum(l => l.Multa);
    /// <summary>
    /// Lines with no interest estimate count as zero, so the total is partial whenever
    /// JurosIncompletos is true.
    /// </summary>
    public decimal TotalJuros => AReceber.Sum(l => l.Juros ?? 0m);

    /// <summary>
    /// O total do plano: principal, mais a multa e os juros de cada mês, calculados e estimados. Um
    /// número parcial é mostrado assim e marcado no rótulo (<see cref="JurosIncompletos"/>) e nas
    /// frases, não como o total.
    /// </summary>
    public decimal Total => AReceber.Sum(l => l.Total);

    /// <summary>Algum mês a pagar mostra só a multa, sem os juros: falta a SELIC de um ou mais meses.</summary>
    public bool JurosIncompletos => AReceber.Any(l => !l.JurosEstimados);

    /// <summary>
    /// As competências sem a taxa SELIC, sem repetição, das linhas que entram no total.
    /// </summary>
    public IReadOnlyList<string> SelicQueFalta =>
        AReceber.Where(l => l.SelicQueFalta is not null).Select(l => l.SelicQueFalta!).Distinct().ToList();

    /// <summary>Meses com o pagamento vencido até a data do pagamento informada.</summary>
    public int MesesEmAtraso => Linhas.Count(l => l.Situacao == SituacaoNoPlano.EmAtraso);

    /// <summary>O plano não tem nenhuma linha.</summary>
    public bool Vazio => Linhas.Count == 0;

    /// <summary>As <see cref="Frases"/>, unidas por espaço.</summary>
    public string Voz => string.Join(" ", Frases);

    /// <summary>
    /// As frases curtas do plano: por padrão vazias, para os planos montados sem elas.
    /// </summary>
    public IReadOnlyList<string> FrasesCurtas { get; init; } = [];

    /// <summary>As <see cref="FrasesCurtas"/>, unidas por espaço.</summary>
    public string VozCurta => string.Join(" ", FrasesCurtas);

    /// <summary>O total do plano em texto; vazio quando o plano não tem linhas.</summary>
    public string TotaisTxt => Vazio
        ? ""
        : JurosIncompletos
            ? $"Total do plano não somado: principal {N(TotalPrincipal)} + multa {N(TotalMulta)} + juros que deu para estimar {N(TotalJuros)}; faltam as taxas SELIC de outros meses, com {PortaDasTaxasPadrao}."
            : $"Total do plano: principal {N(TotalPrincipal)} + multa {N(TotalMulta)} + juros {N(TotalJuros)} = {N(Total)}.";

    /// <summary>
    /// Monta o plano. <paramref name="meses"/> é o que cada mês da apuração deixou a pagar: o valor do
    /// DARF, quando o mês tem DARF, ou o do mês, e os registros de pagamento.
    /// <paramref name="outrosDarfsDoRecorte"/> são os DARFs que não viraram um mês da apuração; entram,
    /// com os meses, no acumulado do piso de R$ 10,00.
    ///
    /// Se um mês fica abaixo de R$ 10,00 (sem registro de pagamento), ele soma ao DARF seguinte do
    /// mesmo código, e a linha aponta a competência em que soma.
    /// </summary>
    public static PlanoDeRegularizacao Montar(
        IReadOnlyList<MesParaOPlano> meses,
        IEnumerable<AcumuloDoPisoDoDarf.Linha> outrosDarfsDoRecorte,
        ContextoDoPlano contexto,
        Func<int, int, decimal?> selicDoMes)
    {
        // Os somados do acumulado: os DARFs do recorte que não viraram um mês da apuração e os meses
        // com valor a pagar. O identificador do mês é o do DARF; sem DARF, um número menor que zero,
        // que não é o identificador de nenhum DARF.
        var chaveDoMes = new Dictionary<int, long>();
        // The DARFs that did not become a month are summed in as well, so an amount below the
        // floor can carry into them, and they can carry into the months.
        var somados = new List<AcumuloDoPisoDoDarf.Linha>(outrosDarfsDoRecorte);
        for (var i = 0; i < meses.Count; i++)
        {
            var m = meses[i];
            // This must stay identical to the value computed in the second loop. The accumulation
            // runs on this value, and the second loop finds the month by the key stored here.
            var valor = m.DarfId is null ? m.DarfDoMes : m.ValorDoDarf ?? 0m;
            // Months without a DARF get the key -(i+1), which is always below zero and distinct
            // for each index, so it can never match a real DARF id or another month. Both the
            // floor accumulation and the lookup in the second loop depend on this.
            var chave = m.DarfId is null ? -(i + 1L) : m.DarfId.Value;
            chaveDoMes[i] = chave;
            if (valor > 0m)
                somados.Add(new AcumuloDoPisoDoDarf.Linha(
                    chave, m.Codigo, null, m.CompetenciaIso, valor,
                    m.PagoNaBase || m.PagoFora is not null,
                    m.DarfId is null ? null : m.SomadoEmGravado));
        }
        // O acumulado refeito a partir dos somados: o acumulado e a situação do mês.
        var situacaoPorDarf = AcumuloDoPisoDoDarf.Calcular(
                somados.Select(l => l with { PessoaId = null }))
            .ToDictionary(s => s.Id);
        // A competência da parcela de cada mês do acumulado, para o texto do plano.
        var competenciaPorChave = somados.GroupBy(l => l.Id).ToDictionary(g => g.Key, g => g.First().Competencia);
        // Turns "2024-03" into "03/2024". A string shorter than seven characters is returned as it
        // is.
        static string MmAaaa(string iso) =>
            iso.Length >= 7 ? $"{iso[5..7]}/{iso[..4]}" : iso;

        var linhas = new List<LinhaDoPlano>();

        for (var i = 0; i < meses.Count; i++)
        {
            var m = meses[i];
            var temRegraDeVencimento = CodigosComRegraDeVencimento.Contains(m.Codigo);
            // Codes with a due-date rule always use the fiscal calendar and ignore any stored due
            // date. The stored date applies only to the other codes.
            var vencimento = !temRegraDeVencimento && m.VencimentoGravado is { } gravado
                ? gravado
                : CalendarioFiscal.VencimentoDoDarf(m.Ano, m.Mes);
            var valor = m.DarfId is null ? m.DarfDoMes : m.ValorDoDarf ?? 0m;
            // With a due date of 31/03/2019, a payment on 01/04/2024 gives true, while a payment
            // on 31/03/2024 gives false.
            var maisDeCinco = vencimento.AddYears(5) < contexto.DiaDoPagamento;
            var prazoVencido = m.Ano < contexto.AnoDaProximaDeclaracao;
            var entregue = contexto.Entregues.Contains(m.Ano);

            // A linha do mês com a situação e a mora dadas; o principal é o que o mês deve (o DARF
            // mais o acumulado dos meses abaixo do piso) só quando ainda há o que pagar.
            LinhaDoPlano With(SituacaoNoPlano situacao, decimal acumulado, int dias, decimal multaPct,
                decimal multa, decimal? jurosPct, decimal? juros, string? selicQueFalta, string? somadoEm,
                DateOnly? diaPago, decimal? valorPago, bool pagoEmParte) =>
                new(m.Ano, m.Mes, situacao, valor, acumulado,
                    situacao is SituacaoNoPlano.EmAtraso or SituacaoNoPlano.EmDia or SituacaoNoPlano.NoPrazo
                        or SituacaoNoPlano.SemRegraDeMora ? valor + acumulado : 0m,
                    vencimento, dias, multaPct, multa, jurosPct, juros, selicQueFalta, somadoEm,
                    m.DarfId is not null, m.Imposto, m.Irrf, diaPago, valorPago, pagoEmParte,
                    maisDeCinco, prazoVencido, entregue)
                {
                    DoDarfGerado = m.DoDarfGerado,
                    Codigo = m.Codigo ?? Codigo6015,
                    NomeDoTributo = m.NomeDoTributo,
                    DarfId = m.DarfId,
                };


            // The branch order matters. A month recorded as paid is never checked for value or
            // floor, even when its value is zero.
            if (m.PagoNaBase)
                linhas.Add(With(SituacaoNoPlano.Pago, 0m, 0, 0m, 0m, 0m, 0m, null, null,
                    m.DiaPagoRegistrado, m.ValorPagoRegistrado, m.StatusDoDarf == "pago_parcial"));
            else if (m.PagoFora is { } pagoFora)
            {
                // The fine and interest are calculated up to the day it was really paid, for
                // display only. The line keeps zeros in the fields that go into the totals.
                var mora = temRegraDeVencimento
                    ? MoraDeDarf.Calcular(pagoFora.Valor, vencimento, pagoFora.Dia, selicDoMes)
                    : null;
                linhas.Add(With(SituacaoNoPlano.PagoForaDoBrabelix, 0m, 0, 0m, 0m, 0m, 0m,
                    null,
                    null, pagoFora.Dia, pagoFora.Valor, false) with
                { MultaDoPagoFora = mora?.Multa, JurosDoPagoFora = mora?.Juros });
            }
            else if (valor <= 0m || !situacaoPorDarf.TryGetValue(chaveDoMes[i], out var situacao))
            {
                linhas.Add(With(SituacaoNoPlano.SemDarf, 0m, 0, 0m, 0m, 0m, 0m, null, null,
                    null, null, false));
            }
            else if (situacao.Status != "a_recolher")
            {
                // Abaixo do piso: vai para o DARF de outro mês. A linha aponta a competência em que
                // soma, quando ela é conhecida.
                linhas.Add(With(SituacaoNoPlano.AbaixoDoMinimo, 0m, 0, 0m, 0m, 0m, 0m, null,
                    situacao.SomadoEm is { } somadoEm && competenciaPorChave.TryGetValue(somadoEm, out var c)
                        ? MmAaaa(c)
                        : null,
                    null, null, false));
            }
            else if (!temRegraDeVencimento)
            {
                linhas.Add(With(SituacaoNoPlano.SemRegraDeMora, situacao.Acumulado ?? 0m, 0,
                    0m, 0m, 0m, 0m, null, null, null, null, false));
            }
            else
            {
                // O DARF cobrado é o do mês mais o acumulado das parcelas de trás que não viram DARF próprio.
                var parcela = situacao.Acumulado ?? 0m;
                // Example: 8,00 for the month plus 5,00 carried from earlier months gives a fine
                // and interest on 13,00.
                var aRecolher = valor + parcela;
                var mora = MoraDeDarf.Calcular(aRecolher, vencimento, contexto.DiaDoPagamento, selicDoMes);
                // When the payment day is not after the due date, there are no days late, so the
                // month shows as on time with no fine.
                linhas.Add(mora.Dias > 0
                    ? With(SituacaoNoPlano.EmAtraso, parcela, mora.Dias, mora.MultaPct, mora.Multa,
                        mora.JurosPct, mora.Juros, mora.MesQueFalta, null, null, null, false)
                    : With(SituacaoNoPlano.EmDia, parcela, 0, 0m, 0m, 0m, 0m, null, null, null, null, false));
            }
        }

        // The long and short sentences are built from the same lines, so each subject appears in
        // both.
        return new PlanoDeRegularizacao(
            contexto.DiaDoPagamento, linhas, Vozes(linhas, contexto))
        { FrasesCurtas = VozesCurtas(linhas, contexto) };
    }

    /// <summary>
    /// As frases curtas do plano, uma linha por assunto: as de <see cref="Frases"/> sem os meses e os
    /// números detalhados.
    /// </summary>
    private static IReadOnlyList<string> VozesCurtas(IReadOnlyList<LinhaDoPlano> linhas, ContextoDoPlano ctx)
    {
        var frases = new List<string>();
        // An empty plan has no sentences, not even the date line. TotaisTxt is also empty in that
        // case.
        if (linhas.Count == 0) return frases;
        // The invariant culture keeps the date as dd/MM/yyyy on any machine.
        var data = ctx.DiaDoPagamento.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        frases.Add($"Estimativa para o pagamento em {data}. O valor oficial é o do SICALC.");

        // A date in the past is still accepted. The plan is then recalculated as a payment made on
        // that day.
        if (ctx.DiaDoPagamento < ctx.Hoje)
            frases.Add("O dia já passou: o plano refaz o cálculo de um pagamento feito nesse dia.");

        // A menção curta ao que entra no plano e ao que fica fora, sem os meses e os detalhes.
        var gerados = linhas.Count(l => l.DoDarfGerado);
        if (gerados > 0)
            frases.Add($"{Plural(gerados, "DARF já preparado e não pago entra", "DARFs já preparados e não pagos entram")} no plano.");

        var semRegra = linhas.Where(l => l.Situacao == SituacaoNoPlano.SemRegraDeMora)
            .Select(l => l.Codigo).Distinct().ToList();
        if (semRegra.Count > 0)
            frases.Add($"O BRABELIX não calcula a mora {(semRegra.Count == 1 ? "do código" : "dos códigos")} {Lista(semRegra)}: confira no SICALC.");

        // O único detalhe que fica aqui é a lista de competências sem a taxa.
        var faltaSelic = linhas.Where(l => l.EntraNoTotal && l.SelicQueFalta is not null)
            .Select(l => l.SelicQueFalta!).Distinct().ToList();
        if (faltaSelic.Count > 0)
        {
            // A lista ordenada por ano e mês, para a frase não depender da ordem em que as linhas
            // chegaram.
            var falta = faltaSelic.OrderBy(x => x.Substring(3) + x.Substring(0, 2), StringComparer.Ordinal).ToList();
            // Up to three months are listed by name. With more, only the count and the first and
            // last months are shown, such as "5 meses, de 01/2023 a 05/2023".
            var lista = falta.Count <= 3 ? Lista(falta) : $"{falta.Count} meses, de {falta[0]} a {falta[^1]}";
            frases.Add($"Falta a SELIC de {lista}: esses meses mostram só a multa." +
                       (ctx.PortaDasTaxas.Length > 0 ? $" Busque as taxas com {ctx.PortaDasTaxas}." : ""));
        }

        // Only the count is shown here. The long form names the legal rule instead.
        var abaixo = linhas.Count(l => l.Situacao == SituacaoNoPlano.AbaixoDoMinimo);
        if (abaixo > 0)
            frases.Add($"{Plural(abaixo, "mês abaixo de R$ 10,00 soma", "meses abaixo de R$ 10,00 somam")} ao DARF seguinte.");

        var anos = linhas.Where(l => l.AnoComPrazoDeEntregaVencido || l.AnoEntregue)
            .Select(l => l.Ano).Distinct().OrderBy(a => a).ToList();
        if (anos.Count > 0)
            frases.Add($"{(anos.Count == 1 ? "O ano" : "Os anos")} {Lista(anos.Select(a => a.ToString(CultureInfo.InvariantCulture)).ToList())} {(anos.Count == 1 ? "já passou" : "já passaram")} do prazo da declaração.");

        // MaisDeCincoAnos is counted across every line, including lines outside the total.
        var mais5 = linhas.Count(l => l.MaisDeCincoAnos);
        if (mais5 > 0)
            frases.Add($"{Plural(mais5, "mês venceu", "meses venceram")} há mais de 5 anos (em destaque na lista).");

        return frases;
    }

    private static IReadOnlyList<string> Vozes(IReadOnlyList<LinhaDoPlano> linhas, ContextoDoPlano ctx)
    {
        var frases = new List<string>();
        if (linhas.Count == 0) return frases;

        var data = ctx.DiaDoPagamento.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        frases.Add(
            $"Estimativa para o pagamento em {data}: multa de 0,33% por dia corrido de atraso, " +
            "até 20%, e juros pela SELIC do mês seguinte ao vencimento até o " +
            "mês anterior ao pagamento, mais 1% no mês do pagamento (Lei 9.430/1996, art. 61). " +
            "O valor oficial é o do SICALC no dia do pagamento: emita cada DARF lá.");

        if (ctx.DiaDoPagamento < ctx.Hoje)
            frases.Add(
                $"O dia do pagamento ({data}) já passou: o plano refaz o cálculo de um pagamento " +
                "feito nesse dia, com a multa e os juros até ele.");

        var gerados = linhas.Where(l => l.DoDarfGerado).Select(l => l.Competencia).ToList();
        if (gerados.Count > 0)
            frases.Add(
                $"{Plural(gerados.Count, "DARF já preparado e não pago entra", "DARFs já preparados e não pagos entram")} " +
                $"no plano ({Lista(gerados)}): cada um com o seu código, e todos estão também na tela de DARFs.");

        var semRegra = linhas.Where(l => l.Situacao == SituacaoNoPlano.SemRegraDeMora)
            .Select(l => l.Codigo).Distinct().ToList();
        if (semRegra.Count > 0)
            frases.Add(
                $"O BRABELIX não tem a regra de vencimento {(semRegra.Count == 1 ? "do código" : "dos códigos")} {Lista(semRegra)} e não calcula a mora: " +
                "a linha mostra o valor do DARF, fora dos totais, e a multa e os juros saem no SICALC.");

        // The missing rates only count for lines that enter the total, as in SelicQueFalta.
        var faltaSelic = linhas.Where(l => l.EntraNoTotal && l.SelicQueFalta is not null)
            .Select(l => l.SelicQueFalta!).Distinct().ToList();
        if (faltaSelic.Count > 0)
        {
            // Os anos das competências sem a taxa, sem repetição.
            var siglas = faltaSelic.Select(x => x[3..]).Distinct().ToList();
            frases.Add(
                $"Os juros de {Plural(linhas.Count(l => l.EntraNoTotal && !l.JurosEstimados), "mês não foram estimados", "meses não foram estimados")}: " +
                $"falta a SELIC de {Lista(faltaSelic)}, e esses meses mostram só a multa. Busque as taxas de {Lista(siglas)}" +
                (ctx.PortaDasTaxas.Length > 0 ? $" com {ctx.PortaDasTaxas}." : "."));
        }

        if (linhas.Any(l => l.Situacao == SituacaoNoPlano.AbaixoDoMinimo))
            frases.Add(
                "Os meses abaixo de R$ 10,00 somam ao DARF seguinte do mesmo código e vencem no prazo " +
                "dele (Lei 9.430/1996, art. 68, § 1º).");

        var pagosFora = linhas.Count(l => l.Situacao == SituacaoNoPlano.PagoForaDoBrabelix);
        if (pagosFora > 0)
            frases.Add(
                $"{Plural(pagosFora, "mês pago fora do BRABELIX não entra", "meses pagos fora do BRABELIX não entram")} " +
                "no atraso: o pagamento fica registrado no DARF do mês, e a saída do dinheiro, na conta ou na carteira escolhida.");

        var anos = linhas.Where(l => l.AnoComPrazoDeEntregaVencido || l.AnoEntregue)
            .Select(l => l.Ano).Distinct().OrderBy(a => a).ToList();
        if (anos.Count > 0)
        {
            // These are the late years whose return is marked as delivered, named apart in the
            // sentence.
            var entregues = anos.Where(ctx.Entregues.Contains).ToList();
            frases.Add(
                $"{(anos.Count == 1 ? "O ano" : "Os anos")} {Lista(anos.Select(a => a.ToString(CultureInfo.InvariantCulture)).ToList())} " +
                $"{(anos.Count == 1 ? "já teve" : "já tiveram")} o prazo de entrega da declaração" +
                (entregues.Count > 0 ? $" (a de {Lista(entregues.Select(a => a.ToString(CultureInfo.InvariantCulture)).ToList())} está entregue no BRABELIX)" : "") +
                ": se a declaração foi entregue, o Demonstrativo de renda variável e o imposto pago pedem uma declaração retificadora.");
        }

        var mais5 = linhas.Where(l => l.MaisDeCincoAnos).Select(l => l.Competencia).ToList();
        if (mais5.Count > 0)
            frases.Add(
                $"{Plural(mais5.Count, "mês venceu", "meses venceram")} há mais de 5 anos e " +
                $"{(mais5.Count == 1 ? "está destacado" : "estão destacados")} " +
                $"({Lista(mais5)}): confira com quem cuida da sua declaração se ainda cabe o pagamento. O BRABELIX não decide isto.");

        return frases;
    }

    /// <summary>
    /// Example: Plural(1, "mês", "meses") gives "1 mês", and Plural(3, ...) gives "3 meses".
    /// </summary>
    private static string Plural(int n, string um, string varios) => $"{n} {(n == 1 ? um : varios)}";

    /// <summary>
    /// Example: ["a", "b", "c"] gives "a, b e c", and an empty list gives "".
    /// </summary>
    private static string Lista(IReadOnlyList<string> l) => l.Count switch
    {
        0 => "",
        1 => l[0],
        _ => string.Join(", ", l.Take(l.Count - 1)) + " e " + l[^1],
    };

    /// <summary>
    /// Uses Brazilian formatting with two decimals, so 1234.5 becomes "1.234,50".
    /// </summary>
    private static string N(decimal v) => v.ToString("N2", Br);
}
