using BRABELIX.Vocabulario;

namespace BRABELIX.Data.Services;

/// <summary>
/// As apurações gerenciais no papel: o resultado do período, o fluxo de caixa, os gastos por categoria e a evolução patrimonial, com os dois gráficos (a evolução do patrimônio e a receita e despesa por mês), num documento que a pessoa guarda.
/// </summary>
public sealed class PapelDosRelatoriosService
{
    private readonly RelatorioGerencialService _svc;

    public PapelDosRelatoriosService(RelatorioGerencialService svc) => _svc = svc;

    /// <summary>
    /// Text and numbers are parallel arrays. The label column has no number, and a null value
    /// prints «—» rather than zero.
    /// </summary>
    private static LinhaDoPapel Valor(string rotulo, decimal? v)
        => LinhaDoPapel.ComNumeros(new[] { rotulo, v.HasValue ? PapelService.Dinheiro(v) : "—" }, new decimal?[] { null, v });

    public DocumentoDePapel Montar(string de, string ate)
    {
        var res = _svc.Resultado(de, ate);
        var fluxo = _svc.FluxoDeCaixa(de, ate);
        var gastos = _svc.GastosPorCategoria(de, ate);
        var pat = _svc.EvolucaoPatrimonial(de, ate);

        // A single month reads as a competência; otherwise the range is printed.
        var periodo = de == ate ? $"Competência {de}" : $"Período de {de} a {ate}";

        var secoes = new List<SecaoDoPapel>();
        // Without data, receita, despesa and sobra print «—», so an empty period does not read as
        // zero. The savings rate is printed either way.
        var temDado = res.TemDado;

        secoes.Add(new SecaoDoPapel("Resultado do período", new[]
        {
            LinhaDoPapel.Titulo("", "valor"),
            Valor("Receita", temDado ? res.Receita : null),
            Valor("Despesa", temDado ? res.Despesa : null),
            Valor("Sobra", temDado ? res.Sobra : null),
            LinhaDoPapel.ComNumeros(new[] { "Taxa de poupança", PapelService.Percentual(res.TaxaDePoupanca) },
                new decimal?[] { null, res.TaxaDePoupanca })
        }, Ressalva(res, temDado)));

        // O fluxo de caixa, um mês por linha; o mês sem dado sai com «—».
        secoes.Add(new SecaoDoPapel("Fluxo de caixa",
        [
            LinhaDoPapel.Titulo("competência", "receita", "despesa", "resultado", "movimento"),
            ..fluxo.Select(m => LinhaDoPapel.ComNumeros(new[]
            {
                m.Competencia,
                m.TemDado ? PapelService.Dinheiro(m.Receita) : "—",
                m.TemDado ? PapelService.Dinheiro(m.Despesa) : "—",
                m.TemDado ? PapelService.Dinheiro(m.Resultado) : "—",
                m.TemDado ? PapelService.Dinheiro(m.Movimento) : "—"
            }, new decimal?[] { null, m.TemDado ? m.Receita : null, m.TemDado ? m.Despesa : null,
                                m.TemDado ? m.Resultado : null, m.TemDado ? m.Movimento : null }))
        ], "\"resultado\" é receita menos despesa de consumo. \"movimento\" é o dinheiro que ANDOU na conta: ele desconta também o que virou patrimônio (aporte, amortização) e o que ainda não foi classificado, e é ele que bate com o seu extrato."));

        // The empty-list row depends on temDado. It separates a period with no expense from a
        // period with no records at all.
        var linhasGastos = new List<LinhaDoPapel> { LinhaDoPapel.Titulo("categoria", "valor", "fatia") };
        // Sem gasto nenhum: diz se o período não teve despesa ou se o BRABELIX não tem dado dele.
        if (gastos.Count == 0)
            linhasGastos.Add(LinhaDoPapel.De(new[] { temDado ? "(não houve despesa neste período)"
                                                              : "(o BRABELIX não tem lançamento deste período — isto NÃO quer dizer que não houve gasto)", "—", "—" }));
        // Fatia is a fraction, so 0.25 is a quarter. A value of zero, or anything outside 0 to 1,
        // gets no number in the numeric column.
        linhasGastos.AddRange(gastos.Select(c => LinhaDoPapel.ComNumeros(new[]
        {
            c.Nome, PapelService.Dinheiro(c.Valor),
            // A fatia só aparece quando está entre 0 e 100%; a que arredonda para zero com valor sai como «<0,01%».
            c.Fatia > 0 && c.Fatia <= 1 ? PapelService.Percentual(c.Fatia)
                : c.Fatia == 0 && c.Valor > 0 ? "<0,01%" : "—"
        }, new decimal?[] { null, c.Valor, c.Fatia > 0 && c.Fatia <= 1 ? c.Fatia : null })));
        secoes.Add(new SecaoDoPapel("Para onde o dinheiro foi", linhasGastos, null));

        var linhasPatrimonio = new List<LinhaDoPapel> { LinhaDoPapel.Titulo("competência", "patrimônio", "observação") };
        foreach (var p in pat)
        {
            string obs;
            // Order matters. A future month is never labelled as partial, and a month before the
            // first data never gets a gap description.
            if (p.NoFuturo) obs = "ainda não aconteceu";
            // O mês anterior ao primeiro dado e o retrato parcial de um mês são coisas diferentes: um não tem o que medir, o outro diz o que faltou medir.
            else if (p.AntesDoQueSeSabe) obs = "anterior ao primeiro dado que você tem";
            else if (p.SemValor > 0) obs = p.DescricaoDoBuraco;
            else obs = "";

            linhasPatrimonio.Add(LinhaDoPapel.ComNumeros(new[]
            {
                p.Competencia, p.TemDado ? PapelService.Dinheiro(p.Total) : "—", obs
            }, new decimal?[] { null, p.TemDado ? p.Total : null, null }));
        }
        secoes.Add(new SecaoDoPapel("Evolução patrimonial", linhasPatrimonio,
            "Cada linha é o retrato do patrimônio no fim daquele mês (no mês corrente, o corte é hoje). O BRABELIX NÃO produz DRE, Balanço Patrimonial nem DFC: são peças contábeis de pessoa jurídica e não descrevem a vida de uma pessoa física."));

        // Os dois gráficos, nos dados das mesmas séries das tabelas.
        var graficos = new List<GraficoDoPapel>
        {
            new("Evolução patrimonial", TipoDeGrafico.Linha, pat.Select(p => new PontoDoGrafico(p.Competencia, p.TemDado ? p.Total : null)).ToList(),
                "patrimônio líquido no fim do mês", null,
                pat.Any(p => p.SemValor > 0) ? "Retrato parcial em algum mês: veja a observação na tabela da evolução." : null),
            new("Receita e despesa por mês", TipoDeGrafico.Barras, fluxo.Select(m => new PontoDoGrafico(m.Competencia, m.TemDado ? m.Receita : null, m.TemDado ? m.Despesa : null)).ToList(),
                "receita", "despesa", null)
        };

        return new DocumentoDePapel("BRABELIX - Relatórios gerenciais", periodo, secoes) { Graficos = graficos };
    }

    /// <summary>
    /// Por que o resultado do período não bate com o extrato, escrito para quem guardou o documento e não vai ver a tela: o que saiu ou entrou na conta sem ser despesa ou receita, o que está sem categoria e a diferença dos meses trazidos da planilha. Nulo quando nada fica de fora.
    /// </summary>
    private static string? Ressalva(ResultadoDoPeriodo r, bool temDado)
    {
        // With no data, only this message is returned and every other item is skipped.
        if (!temDado)
            return "Não há lançamento nenhum neste período. Isto NÃO quer dizer que você não ganhou nem gastou: quer dizer que o BRABELIX não tem o dado.";

        var n = new List<string>();
        // Transfers to companies and partners are subtracted here because each has its own item.
        // For example, 1,000 out, 300 to companies and 200 to partners leave 500 reported as
        // wealth.
        var patrimonio = r.ForaQueSaiu - r.ParaAsEmpresas - r.ParaOsSocios;
        if (patrimonio > 0)
            n.Add($"{PapelService.Dinheiro(patrimonio)} saíram da conta e não são despesa (aporte, amortização, previdência: dinheiro virando patrimônio)");
        if (r.ForaQueEntrou - r.DosSocios > 0)
            n.Add($"{PapelService.Dinheiro(r.ForaQueEntrou - r.DosSocios)} entraram na conta e não são receita (resgate ou estorno de aporte: patrimônio virando dinheiro)");
        if (r.DasEmpresas > 0)
            n.Add($"{PapelService.Dinheiro(r.DasEmpresas)} vieram das suas empresas por transferência e estão na receita (pró-labore, dividendos)");
        if (r.ParaAsEmpresas > 0)
            n.Add($"{PapelService.Dinheiro(r.ParaAsEmpresas)} saíram para as suas empresas e não são despesa");
        if (r.ParaOsSocios > 0)
            n.Add($"{PapelService.Dinheiro(r.ParaOsSocios)} saíram para os sócios e não são despesa da empresa");
        if (r.DosSocios > 0)
            n.Add($"{PapelService.Dinheiro(r.DosSocios)} entraram dos sócios e não são receita da empresa");
        if (r.TemSemCategoria)
            n.Add($"{Plural.De(r.SemCategoria, "lançamento", "lançamentos")} estão sem categoria: as saídas contam como despesa, mas você ainda não disse no quê");
        if (r.TemCreditoSemCategoria)
            n.Add($"{PapelService.Dinheiro(r.CreditoSemCategoria)} entraram sem categoria e não foram contados como receita (costuma ser transferência da sua outra conta)");

        // Only the size of the spreadsheet difference is printed; its sign is dropped.
        if (r.ContrapartidaDaPlanilha != 0)
            n.Add($"{PapelService.Dinheiro(Math.Abs(r.ContrapartidaDaPlanilha))} são a diferença entre receita e despesa dos meses trazidos da sua planilha: são totais do mês e não passaram por uma conta do BRABELIX");

        // Items are joined with "; " and end with a period. Null means nothing needs explaining.
        return n.Count == 0 ? null : "Por que este relatório não bate com o extrato: " + string.Join("; ", n) + ".";
    }
}
