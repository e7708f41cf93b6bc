using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;
using Serilog;

namespace BRABELIX.Data.Services;

/// <summary>
/// A projeção de <b>quando</b> o patrimônio alcança o número da independência, calculada com o que o
/// <b>seu</b> banco tem.
///
/// <para>O ponto de partida é o patrimônio líquido consolidado, menos o que está etiquetado em metas e o
/// que não dá renda; o aporte e a despesa saem da sobra dos últimos
/// <see cref="MinimoDeMesesDeHistorico"/> meses fechados; a inflação é a pessoal ou, na falta dela, o IPCA.
/// Sobre isso nascem os fatos (<see cref="Seed"/>, <see cref="Projetar"/>, <see cref="Simular"/>), que
/// morrem neste processo e não são persistidos.</para>
///
/// <para>Cada falta de dado é dita numa ausência, em vez de virar zero calado.</para>
/// </summary>
public sealed class ProjecaoIndependenciaService
{
    /// <summary>
    /// A janela do histórico, em meses fechados, de onde saem o aporte e a despesa anual. Quem não tem
    /// histórico cai em «Sem histórico de lançamentos».
    /// </summary>
    public const int MinimoDeMesesDeHistorico = 12;

    /// <summary>O horizonte, em anos, das mudanças programadas (juros de contratos e dependentes).</summary>
    public const int AnosCalculados = 60;

    /// <summary>Os cenários sorteados por padrão na simulação.</summary>
    public const int CenariosPadrao = 10_000;

    /// <summary>A taxa de retirada usada quando nenhuma é informada.</summary>
    public const decimal TaxaDeRetiradaSugerida = 0.04m;

    private static readonly CultureInfo Br = new CultureInfo("pt-BR");

    private readonly SqliteConnection _conn;
    private readonly TimedExecutor _timing;
    private readonly InflacaoPessoalService _inflacao;
    private readonly MetaService _metas;

    public ProjecaoIndependenciaService(SqliteConnection conn, TimedExecutor? timing = null)
    {
        DataMapping.Ensure();
        _conn = conn;
        _timing = timing ?? new TimedExecutor(null);
        _inflacao = new InflacaoPessoalService(conn, _timing);
        _metas = new MetaService(conn, _timing);
    }

    /// <summary>
    /// Uma pessoa que é (ou será) dependente fiscal: se é dependente hoje, em qual dos
    /// <see cref="AnosCalculados"/> anos da projeção ela ainda é, e quem é o titular.
    /// </summary>
    public sealed record DependenciaNoTempo(
        long PessoaId, string Nome, bool Hoje, IReadOnlyList<bool> DependenteNoAno, long? TitularId);

    /// <summary>
    /// O PONTO DE PARTIDA: o patrimônio líquido de hoje, deduzido do que está etiquetado em metas e
    /// <b>do que não rende</b>.
    /// </summary>
    public decimal PontoDePartida(string hojeIso)
    {
        var patrimonio = new PatrimonioService(_conn, _timing) { HojeDoRetrato = hojeIso }
            .Consolidar(hojeIso, hojeIso);
        var metas = _metas.MetasNaProjecao().Fora.Sum(m => _metas.Progresso(m.Id, hojeIso));
        var naoRendem = new PatrimonioService(_conn, _timing).BensQueNaoRendem(hojeIso).Sum(b => b.Valor);
        return patrimonio.Liquido - metas - naoRendem;
    }

    /// <summary>
    /// A SOBRA do histórico — <c>receita − despesa</c> dos <see cref="MinimoDeMesesDeHistorico"/> meses
    /// fechados antes da competência de <paramref name="hojeIso"/>.
    /// </summary>
    public SobraDoHistorico SobraMensal(string hojeIso) =>
        _timing.Run("Projecao.SobraMensal", () =>
        {
            // The same window as Seed: it ends one month before the current competência and spans
            // 12 months inclusive.
            var competenciaOntem = Anterior(CorrecaoDoAlvoService.Competencia(hojeIso));

            var inicio = competenciaOntem;
            for (int i = 1; i < MinimoDeMesesDeHistorico; i++) inicio = Anterior(inicio);

            var (receita, despesa, meses, fora) = ReceitaEDespesaComMeses(inicio, competenciaOntem);
            var lista = meses.OrderBy(m => m, StringComparer.Ordinal).ToList();
            return new SobraDoHistorico(receita, despesa, lista.Count,
                lista.FirstOrDefault(), lista.LastOrDefault());
        });

    /// <summary>
    /// A SOBRA de um período escolhido — <c>deComp</c>..<c>ateComp</c>, inclusive os dois — na mesma
    /// unidade do <see cref="SobraMensal"/>. Serve para exibir; a base da projeção continua sendo a janela
    /// do <see cref="Seed"/>.
    /// </summary>
    public SobraDoHistorico SobraDoPeriodo(string deComp, string ateComp) =>
        _timing.Run("Projecao.SobraDoPeriodo", () =>
        {
            var (receita, despesa, meses, _) = ReceitaEDespesaComMeses(deComp, ateComp);
            var lista = meses.OrderBy(m => m, StringComparer.Ordinal).ToList();
            return new SobraDoHistorico(receita, despesa, lista.Count,
                lista.FirstOrDefault(), lista.LastOrDefault());
        });

    /// <summary>
    /// As premissas da projeção: o ponto de partida, o aporte mensal, a despesa anual e a inflação, com a
    /// origem de cada uma, as ausências encontradas e as mudanças programadas.
    /// </summary>
    public SeedDaProjecao Seed(string hojeIso) =>
        _timing.Run("Projecao.Seed", () =>
        {
            var ausencias = new List<string>();

            var patrimonio = new PatrimonioService(_conn, _timing) { HojeDoRetrato = hojeIso }
                .Consolidar(hojeIso, hojeIso);
            if (patrimonio.Parcial)
                ausencias.Add(
                    $"O patrimônio está PARCIAL: {Plural.De(patrimonio.SemValor, "item", "itens")} sem valor " +
                    $"em {string.Join(", ", patrimonio.NaturezasIncompletas)}. A projeção parte do que " +
                    "está avaliado — o que falta não vira zero, mas também não entra.");
            // This must match the deduction in PontoDePartida. Both compute the starting point
            // independently.
            var deduzirMetas = _metas.MetasNaProjecao().Fora.Sum(m => _metas.Progresso(m.Id, hojeIso));
            var partida = patrimonio.Liquido - deduzirMetas;
            var naoRendem = new PatrimonioService(_conn, _timing).BensQueNaoRendem(hojeIso);
            if (naoRendem.Count > 0)
            {
                var ficou = naoRendem.Sum(b => b.Valor);
                partida -= ficou;
                ausencias.Add(
                    $"Não entraram no ponto de partida {Fmt(ficou)} em {Plural.De(naoRendem.Count, "bem", "bens")} " +
                    $"{(naoRendem.Count == 1 ? "que não dá renda" : "que não dão renda")}: " +
                    string.Join(", ", naoRendem.Select(b => b.Descricao.Trim())) +
                    ". A independência é viver de renda — um bem de uso (a casa onde você mora, o carro) só " +
                    "vira dinheiro se for vendido. Se algum deles dá renda (um aluguel, por exemplo), marque " +
                    "isso no próprio bem, em Investimentos › Bens (clique no bem).");
            }

            // The window is the 12 closed months before the competência of hojeIso. The loop steps
            // back 11 times because both ends are inclusive.
            var competenciaOntem = CorrecaoDoAlvoService.Competencia(hojeIso);
            var ateComp = Anterior(competenciaOntem);
            var deComp = ateComp;
            for (int i = 1; i < MinimoDeMesesDeHistorico; i++) deComp = Anterior(deComp);

            var (receita, despesa, meses, foraDoHistorico) = ReceitaEDespesa(deComp, ateComp);

            // O que ficou fora do recorte é dito, porque a sobra foi calculada sem esses lançamentos.
            var foraTxt = foraDoHistorico.Frase(Br);
            if (foraTxt != null) ausencias.Add(foraTxt);

            Premissa aporte;
            if (meses == 0)
            {
                aporte = new Premissa(0m, "piso",
                    foraDoHistorico.TemAlgo
                        ? $"Há histórico, mas nenhum lançamento dele pôde ser medido ({foraDoHistorico.Total} " +
                          "ficaram de fora): o aporte começa em zero e você informa o seu."
                        : "Não há histórico de lançamentos: o aporte começa em zero e você informa o seu.");
                ausencias.Add(foraDoHistorico.TemAlgo
                    ? "A taxa de poupança não pôde ser medida porque nenhum lançamento da janela entrou na " +
                      "conta — veja acima por quê. Isto é «você não tem histórico»: é histórico que o " +
                      "BRABELIX não consegue ler."
                    : "Sem histórico de lançamentos, a taxa de poupança não pode ser medida — o BRABELIX não a " +
                      "estima. Informe o aporte que pretende fazer.");
            }
            else
            {
                var sobra = receita - despesa;
                // The division is by the number of months with at least one measured entry, not by
                // the window size, so empty months do not dilute it. Example: 120,000 − 96,000
                // over 10 months gives 2,400.
                var aporteRaw = sobra / meses;
                aporte = new Premissa(Math.Round(aporteRaw, 2, MidpointRounding.AwayFromZero), "dado",
                               $"o que sobrou de {MesBr(deComp)} a {MesBr(ateComp)} " +
                               $"({(meses == 1 ? "1 mês fechado" : $"{meses} meses fechados")}): " +
                               $"receita {Fmt(receita)} − despesa {Fmt(despesa)} = {Fmt(sobra)}, dividido por {meses}");
                if (meses < MinimoDeMesesDeHistorico)
                    ausencias.Add(
                        $"O histórico tem {meses} de {MinimoDeMesesDeHistorico} meses. O aporte " +
                        "saiu do que existe, e uma janela curta pega despesa anual (IPVA, matrícula) " +
                        "como se fosse rotina.");
            }

            var despesaAnual = meses == 0
                ? new Premissa(0m, "piso", "sem histórico de despesa — informe a sua")
                : new Premissa(
                    Math.Round(despesa / meses * MinimoDeMesesDeHistorico, 2, MidpointRounding.AwayFromZero),
                    "dado",
                    $"a despesa de {MesBr(deComp)} a {MesBr(ateComp)} ({Fmt(despesa)} em " +
                    Plural.De(meses, "mês", "meses") + " fechados), anualizada: ÷ " +
                    $"{meses} × 12");

            // A inflação é medida numa janela do mesmo tamanho, recuada até o último mês que a série de
            // preços oficiais já tem na base.
            var inflacaoDe = deComp;
            var inflacaoAte = ateComp;
            string? ultimaDaSerie = null;
            try
            {
                // max over an empty table yields NULL, which arrives here as null and keeps the
                // history window.
                ultimaDaSerie = _conn.QuerySingleOrDefault<string>("SELECT max(competencia) FROM serie_ipca_grupo");
            }
            catch (SqliteException)
            {
                // Sem a tabela da série, fica a janela do histórico.
            }
            // If the price series ends before the history window, the inflation window is moved
            // back to end at the series' last month and still spans 12 months. Ordinal comparison
            // works because competências are zero-padded yyyy-MM.
            if (ultimaDaSerie != null && ultimaDaSerie.Length >= 7
                && string.CompareOrdinal(ultimaDaSerie[..7], ateComp) < 0)
            {
                inflacaoAte = ultimaDaSerie[..7];
                inflacaoDe = inflacaoAte;
                for (int i = 1; i < MinimoDeMesesDeHistorico; i++) inflacaoDe = Anterior(inflacaoDe);
            }

            var inflacaoMedida = _inflacao.Medir(inflacaoDe, inflacaoAte);
            Premissa inflacao;
            if (inflacaoMedida.TemInflacaoPessoal)
            {
                inflacao = new Premissa(inflacaoMedida.InflacaoPessoal!.Value, "dado",
                    "sua inflação pessoal nos últimos 12 meses (seus pesos × os preços oficiais)");
            }
            else
            {
                var ipca = IpcaAcumulado(inflacaoDe, inflacaoAte);
                inflacao = ipca is decimal ipcaValor
                    ? new Premissa(ipcaValor, "piso",
                        "o IPCA cheio dos últimos 12 meses — sua inflação pessoal ainda não pôde ser calculada")
                    : new Premissa(0m, "piso",
                        "nem a inflação pessoal nem o IPCA estão disponíveis — a projeção fica em termos NOMINAIS até a série chegar");

                // O motivo real vem de InflacaoPessoalService.Medir; uma linha por achado.
                ausencias.Add(inflacaoMedida.Motivo ?? "A inflação pessoal não pôde ser calculada.");
                if (ipca is null)
                    ausencias.Add("E a série do IPCA também não está na base: sem ela o valor REAL não pode " +
                                  "ser calculado, e a projeção mostra só o NOMINAL. Clique em «Atualizar " +
                                  "séries» na tela «Sua inflação».");
            }

            var semPatrimonio = patrimonio.Ausente;
            if (semPatrimonio)
                ausencias.Add("Não há patrimônio avaliado nesta base: a projeção parte de zero porque não há o " +
                              "que somar — este zero é ausência de dado, não medição.");

            // The message is chosen in order: goals explain the negative figure, then the assets that
            // yield nothing, then the sign of Passivos, then the account balances.
            if (partida < 0m)
                ausencias.Add(deduzirMetas > patrimonio.Liquido && patrimonio.Liquido >= 0m
                    ? $"O ponto de partida da projeção ficou NEGATIVO ({Fmt(partida)}): não é dívida — é que " +
                      $"o etiquetado em metas de curto e médio prazo ({Fmt(deduzirMetas)}) passou do " +
                      $"patrimônio líquido ({Fmt(patrimonio.Liquido)}), e elas não financiam a independência. " +
                      "Reveja as etiquetas em «Metas» — o dinheiro pode ter rendido menos do que se etiquetou, " +
                      "ou o Leão levou parte dele."
                    : patrimonio.Liquido >= 0m
                    ? $"O ponto de partida da projeção ficou NEGATIVO ({Fmt(partida)}): não é dívida — o " +
                      $"patrimônio líquido é positivo ({Fmt(patrimonio.Liquido)}), mas os bens que não dão " +
                      "renda (veja acima) e o etiquetado em metas passaram dele. A projeção não aplica " +
                      "retorno sobre a parte negativa."
                    : patrimonio.Passivos < 0m
                    ? "O patrimônio líquido está NEGATIVO (" + Fmt(partida) + "): a dívida é maior que os " +
                      "ativos avaliados. A projeção não aplica retorno sobre a parte negativa — dívida não " +
                      "rende para você. Os juros dos contratos seguem o cronograma deles; para a parte sem " +
                      "contrato, informe a taxa em «Juros do saldo negativo». A independência começa por " +
                      "zerar esse saldo."
                    : "O patrimônio líquido está NEGATIVO (" + Fmt(partida) + ") e não há dívida contratada: " +
                      "o saldo das suas contas é que está abaixo de zero (cheque especial, ou lançamentos que " +
                      "ainda não foram conciliados). A projeção não aplica retorno sobre a parte negativa — " +
                      "dívida não rende para você. Informe a taxa que você paga sobre esse saldo em " +
                      "«Juros do saldo negativo» para a projeção contar os juros dele. A independência " +
                      "começa por zerar esse saldo.");

            var (mudancas, abatimentosPorAno) = MudancasProgramadas(
                hojeIso, deComp, ateComp, meses, inflacao.Valor, ausencias);

            // A negative contribution is kept as measured and only reported, so it still reduces
            // the trajectory.
            if (aporte.Valor < 0m)
                ausencias.Add(
                    "Nos últimos " + (meses == 1 ? "1 mês" : $"{meses} meses") + " a despesa superou a receita: " +
                    "a taxa de poupança do histórico é NEGATIVA. O BRABELIX não projeta isso como plano — " +
                    "informe o aporte que você pretende fazer.");

            return new SeedDaProjecao(
                new Premissa(partida, semPatrimonio ? "piso" : "dado",
                    semPatrimonio
                        ? "Não há patrimônio avaliado nesta base — este zero é AUSÊNCIA, não medição"
                        : deduzirMetas > 0m
                            ? "o patrimônio líquido consolidado, MENOS o que está etiquetado em metas de curto " +
                              "e médio prazo (elas não financiam a independência)"
                            : "o patrimônio líquido consolidado (ativos menos dívidas)"),
                aporte,
                despesaAnual,
                inflacao,
                deduzirMetas,
                meses,
                ausencias,
                foraDoHistorico,
                mudancas,
                abatimentosPorAno);
        });

    /// <summary>
    /// As mudanças que o futuro já conhece: os juros de contratos de financiamento que terminam e a despesa
    /// de quem deixa de ser dependente. Também devolve, por ano, a amortização ainda a pagar dos contratos.
    /// </summary>
    private (IReadOnlyList<MudancaProgramada> Mudancas, IReadOnlyList<decimal> PorAno) MudancasProgramadas(
        string hojeIso, string deComp, string ateComp, int meses, decimal inflacao, List<string> ausencias)
    {
        var mudancas = new List<MudancaProgramada>();
        var abatimentos = new decimal[AnosCalculados];

        // hojeIso must have at least ten characters in yyyy-MM-dd form.
        var hoje = DateOnly.Parse(hojeIso[..10], CultureInfo.InvariantCulture);

        // ——— Contrato com fim conhecido ———
        int AnoDaParcela(string vencimento)
        {
            // Dates must start with yyyy-MM-dd. A due date on or before today falls in year 1.
            // Otherwise it counts the completed months, discounting the current one if the day of
            // month is not yet reached. Example: 14 completed months gives year 2. Year 61 marks
            // anything beyond the horizon.
            var venc = DateOnly.Parse(vencimento[..10], CultureInfo.InvariantCulture);
            if (venc <= hoje) return 1;
            var meses2 = (venc.Year - hoje.Year) * 12 + venc.Month - hoje.Month
                         - (venc.Day < hoje.Day ? 1 : 0);
            return Math.Min(meses2 / 12 + 1, 61);
        }

        var financiamento = new FinanciamentoService(_conn);
        foreach (var contrato in new ContratoFinanciamentoRepository(_conn, _timing).Ativos())
        {
            var parcelas = new ParcelaRepository(_conn, _timing).DoContrato(contrato.Id)
                               .Where(p => !p.Pago).ToList();
            if (parcelas.Count == 0) continue;

            // Os JUROS de cada parcela aberta, no ano em que ela cai — e o ÚLTIMO ano em que há juros, que
            // é onde o contrato termina.
            var jurosPorAno = new decimal[AnosCalculados];
            int ultimoAno = 1;
            foreach (var p in parcelas)
            {
                SplitDoPagamento split;
                // Installments that cannot be split are skipped and affect neither interest nor
                // the contract's last year.
                try { split = financiamento.Decompor(contrato, p); }
                catch (System.InvalidOperationException) { continue; }
                int ano = AnoDaParcela(p.Vencimento);
                ultimoAno = Math.Max(ultimoAno, ano);
                // Interest beyond the horizon is dropped. Amortization is added to every year up
                // to the one the installment falls in, so each year holds what is still to be
                // amortized. Example: an installment in year 3 counts in years 1, 2 and 3.
                if (ano <= AnosCalculados) jurosPorAno[ano - 1] += split.Juros;
                for (int i = 0; i < Math.Min(ano, AnosCalculados); i++)
                    abatimentos[i] += split.Amortizacao;
            }

            // O que das parcelas deste contrato foi de fato baixado na janela do histórico.
            decimal baixado = Dapper.SqlMapper.Query<decimal>(
                _conn,
                "SELECT l.valor FROM lancamento l " +
                "JOIN parcela p ON p.id = l.parcela_id " +
                "JOIN categoria c ON c.id = l.categoria_id " +
                "WHERE p.contrato_id = @id AND c.codigo = 'V2-11-02-01' " +
                "AND substr(l.data,1,7) >= @deComp AND substr(l.data,1,7) <= @ateComp",
                new { id = contrato.Id, deComp, ateComp }).Sum(v => -v);
            // Without history or recorded payments for this contract, its schedule is left out and
            // reported instead.
            if (meses == 0 || baixado <= 0m)
            {
                ausencias.Add($"«{contrato.Descricao.Trim()}»: nenhuma parcela dele foi baixada pelo " +
                              "BRABELIX nos meses do histórico, então não dá para saber se os juros dele já " +
                              "estão na sua despesa — a projeção não aplica o cronograma desse contrato. " +
                              "Baixe as parcelas na Agenda para que ele entre.");
                continue;
            }
            decimal jurosHoje = Math.Round(baixado / meses * MinimoDeMesesDeHistorico, 2,
                                           MidpointRounding.AwayFromZero);
            // While the contract runs, each year frees the historical amount minus that year's
            // scheduled interest. After the last year with interest, the whole historical amount
            // is freed. Example: 12,000 in history with 9,000 scheduled in year 1 frees 3,000,
            // then 12,000 once the contract ends.
            var abatimento = jurosPorAno.Select((j, i) => i + 1 > ultimoAno ? jurosHoje : jurosHoje - j)
                                        .ToArray();
            var sumiu = Enumerable.Range(1, AnosCalculados).Select(ano => ano > ultimoAno).ToArray();
            // This is the latest due date by string order, which relies on the yyyy-MM-dd format.
            string termino = parcelas.Max(p => p.Vencimento);
            mudancas.Add(new MudancaProgramada(
                $"Juros de «{contrato.Descricao.Trim()}»: {Fmt(jurosHoje)} por ano no histórico; o contrato " +
                $"termina em {MesBr(termino[..7])} — os juros seguem o cronograma e, ao terminar, viram aporte",
                abatimento, sumiu, jurosHoje));
        }

        // ——— Dependente que deixa de ser ———
        // A despesa marcada «para quem foi» a pessoa sai da projeção a partir do ano em que ela deixa de
        // depender, corrigida pela inflação.
        foreach (var pj in DependenciaPorAno(hojeIso).Where(x => x.Hoje))
        {
            var mudancasPessoaisPorComp = Dapper.SqlMapper.Query<(string Data, decimal Valor, string? Natureza, long NaoConsumo)>(
                _conn,
                "SELECT l.data AS Data, l.valor AS Valor, c.natureza AS Natureza, " +
                "       COALESCE(c.nao_consumo,0) AS NaoConsumo " +
                "FROM lancamento_por_parte l " +
                "LEFT JOIN categoria c ON c.id = l.categoria_id " +
                "WHERE l.para_quem_id = @id AND l.transferencia_id IS NULL " +
                "  AND substr(l.data,1,7) >= @deComp AND substr(l.data,1,7) <= @ateComp",
                new { id = pj.PessoaId, deComp, ateComp })
                .Where(x => DataCalendario.EhValida(x.Data) && x.Natureza == "despesa"
                            && x.NaoConsumo == 0L && x.Valor < 0m)
                .Sum(x => -x.Valor);
            // A person may leave and return. Years of dependency again free nothing, and anoIsento
            // is the first year out.
            var saiu = pj.DependenteNoAno.Select(d => !d).ToArray();
            if (saiu.Any(x => x))
            {
                int anoIsento = Array.IndexOf(saiu, true) + 1;
                if (meses == 0 || mudancasPessoaisPorComp <= 0m)
                {
                    ausencias.Add(
                        $"{pj.Nome.Trim()} deixa de ser dependente no ano {anoIsento} da projeção, mas nenhuma " +
                        $"despesa dos últimos meses está marcada «para quem foi» {pj.Nome.Trim()} — sem esse " +
                        $"valor, a projeção não sabe quanto do custo de vida sai com a mudança. Marque a pessoa " +
                        $"nas despesas dela no extrato (campo «Para quem foi a despesa»).");
                }
                else
                {
                    var p1 = mudancasPessoaisPorComp;
                    var porAnoHoje = Math.Round(p1 / meses * MinimoDeMesesDeHistorico, 2,
                                                MidpointRounding.AwayFromZero);
                    // The annualized historical spend is grown by inflation to each year out.
                    // Example: 6,000 at 0.04 in year 3 gives 6,000 × 1.124864 = 6,749.18.
                    var abatimento = saiu.Select((sai, i) => sai ? Math.Round(porAnoHoje * Pow(1m + inflacao, i + 1), 2,
                                                 MidpointRounding.AwayFromZero) : 0m).ToArray();
                    mudancas.Add(new MudancaProgramada(
                        $"{pj.Nome.Trim()} deixa de ser dependente no ano {anoIsento} da projeção (cadastro de " +
                        $"pessoas): as despesas marcadas para {pj.Nome.Trim()} ({Fmt(porAnoHoje)} por ano no " +
                        "histórico) saem do custo de vida e viram aporte",
                        abatimento, saiu, porAnoHoje));
                }
            }
        }

        // Every applied change is also reported, next to the gaps.
        foreach (var m in mudancas)
            ausencias.Add("Considerado: " + m.Rotulo + ".");

        return (mudancas, abatimentos);
    }

    /// <summary>
    /// Quem é dependente fiscal hoje, ou passa a ser depois de hoje, e em quais anos da projeção continua
    /// sendo — com o titular do vínculo mais recente.
    /// </summary>
    public IReadOnlyList<DependenciaNoTempo> DependenciaPorAno(string hojeIso)
    {
        var hoje = DateOnly.Parse(hojeIso[..10], CultureInfo.InvariantCulture);
        // This includes everyone who is a fiscal dependent today or has a fiscal link that starts
        // after today.
        var pessoas = _conn.Query<(long Id, string Nome)>(
            "SELECT p.id, p.nome FROM pessoa p WHERE " + VinculoDependenciaService.SqlDependenteFiscalEm("p") +
            " OR EXISTS (SELECT 1 FROM vinculo_dependencia vf WHERE vf.dependente_id = p.id " +
            "AND vf.fiscal = 1 AND vf.vigente_de > @d)",
            new { d = hojeIso[..10] }).ToList();

        var lista = new List<DependenciaNoTempo>();
        foreach (var (id, nome) in pessoas)
        {
            bool DependenteEm(DateOnly data) =>
                _conn.ExecuteScalar<long>(
                    "SELECT CASE WHEN " + VinculoDependenciaService.SqlDependenteFiscalEm("p") +
                    " THEN 1 ELSE 0 END FROM pessoa p WHERE p.id = @id",
                    new { id, d = data.ToString("yyyy-MM-dd") }) == 1L;

            // Year 1 is evaluated at today. Each year runs one query, so each person costs 61
            // queries plus the holder lookup.
            var porAno = Enumerable.Range(1, AnosCalculados).Select(ano => DependenteEm(hoje.AddYears(ano - 1)))
                                   .ToArray();
            // An open-ended link wins, then the most recent start.
            var titular = _conn.ExecuteScalar<long?>(
                "SELECT titular_id FROM vinculo_dependencia WHERE dependente_id = @id AND fiscal = 1 " +
                "ORDER BY (vigente_ate IS NULL) DESC, vigente_de DESC LIMIT 1",
                new { id });
            lista.Add(new DependenciaNoTempo(id, nome.Trim(), DependenteEm(hoje), porAno, titular));
        }
        return lista;
    }

    /// <summary>
    /// A trajetória determinística: o patrimônio ano a ano com um retorno fixo, o número da independência
    /// (despesa no horizonte ÷ taxa de retirada), o ano em que ele é alcançado, o ano em que se volta a
    /// ficar abaixo dele e quanto falta no fim do horizonte.
    /// </summary>
    public Projecao Projetar(SeedDaProjecao seed, decimal retornoAnual, int anos,
        decimal? taxaDeRetirada = null, decimal? reajusteDoAporte = null, decimal? jurosDoSaldoNegativo = null) =>
        _timing.Run("Projecao.Projetar", () =>
        {
            if (anos < 1)
                throw new ArgumentException("O horizonte tem de ter ao menos um ano.", nameof(anos));
            var taxa = taxaDeRetirada ?? TaxaDeRetiradaSugerida;
            if (taxa <= 0m)
                throw new ArgumentException(
                    "A taxa de retirada tem de ser positiva — dividir por zero não é um cenário, é uma conta impossível.",
                    nameof(taxaDeRetirada));

            var inflacao = seed.InflacaoAnual.Valor;
            var reajuste = reajusteDoAporte ?? inflacao;
            var alvoConhecido = seed.DespesaAnual.Valor > 0m;
            var despesaAlvo = seed.DespesaAlvoNoHorizonte(anos);
            // Example: a target expense of 60,000 at 0.04 gives 1,500,000. With no known expense,
            // the number stays 0 and no year is ever marked as reached.
            var numeroFire = alvoConhecido
                ? Math.Round(despesaAlvo / taxa, 2, MidpointRounding.AwayFromZero)
                : 0m;

            var (trajetoria, anoFire) = Trajetoria(seed, anos, reajuste, numeroFire, alvoConhecido,
                _ => retornoAnual, despesaAlvo, jurosDoSaldoNegativo);

            int? anoQueVoltaAbaixo = null;
            if (anoFire is int chegou && alvoConhecido)
            {
                // The trajectory list has one entry per year starting at 0, so the index is the
                // year.
                for (int m = chegou + 1; m < trajetoria.Count; m++)
                {
                    if (trajetoria[m].Real < numeroFire)
                    {
                        anoQueVoltaAbaixo = m;
                        break;
                    }
                }
            }

            decimal? faltaNoFim = null;
            // The last entry is year anos.
            if (alvoConhecido && trajetoria[^1].Real < numeroFire)
                faltaNoFim = Arredonda(numeroFire - trajetoria[^1].Real);

            return new Projecao(trajetoria, numeroFire, taxa, anoFire, faltaNoFim, seed, retornoAnual,
                alvoConhecido, anoQueVoltaAbaixo);
        });

    /// <summary>
    /// A faixa sorteada: <paramref name="cenarios"/> trajetórias com retorno lognormal de média
    /// <paramref name="retornoAnual"/> e desvio <paramref name="volatilidadeAnual"/>, resumidas por ano em
    /// P10, P25, P50, P75 e P90, com a fração que alcança o número e a que termina acima dele.
    /// </summary>
    public Simulacao Simular(SeedDaProjecao seed, decimal retornoAnual, decimal volatilidadeAnual, int anos,
        int semente, decimal? taxaDeRetirada = null, decimal? reajusteDoAporte = null,
        int cenarios = CenariosPadrao, decimal? jurosDoSaldoNegativo = null) =>
        _timing.Run("Projecao.Simular", () =>
        {
            if (anos < 1)
                throw new ArgumentException("O horizonte tem de ter ao menos um ano.", nameof(anos));
            if (cenarios < 1)
                throw new ArgumentException("Sem cenários não há faixa.", nameof(cenarios));
            if (volatilidadeAnual < 0m)
                throw new ArgumentException("A volatilidade é um desvio-padrão: ela não é negativa.",
                    nameof(volatilidadeAnual));
            // At −1 or below, the Log in the lognormal parameter has no valid argument.
            if (retornoAnual <= -1m)
                throw new ArgumentException("Um retorno de −100% ao ano zera a carteira: não há fator a sortear.",
                    nameof(retornoAnual));
            var taxa = taxaDeRetirada ?? TaxaDeRetiradaSugerida;
            if (taxa <= 0m)
                throw new ArgumentException("A taxa de retirada tem de ser positiva.", nameof(taxaDeRetirada));

            var reajuste = reajusteDoAporte ?? seed.InflacaoAnual.Valor;
            var alvoConhecido = seed.DespesaAnual.Valor > 0m;
            var despesaAlvo = seed.DespesaAlvoNoHorizonte(anos);
            var numeroFire = alvoConhecido
                ? Math.Round(despesaAlvo / taxa, 2, MidpointRounding.AwayFromZero)
                : 0m;

            double sigma = (double)volatilidadeAnual;
            // The draw is lognormal, with mu set so that the mean of exp(mu + sigma·Z) equals 1 +
            // retornoAnual. Example: a return of 0.06 with a volatility of 0.15 gives mu = ln 1.06
            // − 0.01125 ≈ 0.04702. The −1 check above keeps Log defined.
            double mu = Math.Log(1d + (double)retornoAnual) - sigma * sigma / 2d;
            // All scenarios share one generator and draw in order, once per year. The same seed
            // therefore repeats the same band, but a different horizon shifts every scenario after
            // the first onto other draws.
            var dado = new DadoDaCasa(semente);
            Func<int, decimal> retornoDoAno;
            // With zero volatility, the return is the exact decimal given and no draws are
            // consumed, so this matches Projetar year for year.
            if (sigma != 0d)
                retornoDoAno = _ => (decimal)(Math.Exp(mu + sigma * dado.Normal()) - 1d);
            else
                retornoDoAno = _ => retornoAnual;

            // Memory grows as (anos + 1) × cenarios decimals. Example: 10,000 scenarios over 40
            // years is 410,000 values.
            var reaisPorAno = new decimal[anos + 1][];
            for (int ano = 0; ano <= anos; ano++) reaisPorAno[ano] = new decimal[cenarios];

            int alcancaram = 0;
            int terminaramAcima = 0;
            for (int c = 0; c < cenarios; c++)
            {
                var (trajetoria, anoFire) = Trajetoria(seed, anos, reajuste, numeroFire, alvoConhecido,
                    retornoDoAno, despesaAlvo, jurosDoSaldoNegativo);
                for (int ano = 0; ano <= anos; ano++) reaisPorAno[ano][c] = trajetoria[ano].Real;
                if (alvoConhecido && anoFire.HasValue) alcancaram++;
                if (alvoConhecido && trajetoria[^1].Real >= numeroFire) terminaramAcima++;
            }

            var faixas = new List<FaixaDoAno>(anos + 1);
            for (int ano = 0; ano <= anos; ano++)
            {
                var ordenado = reaisPorAno[ano];
                // The sort is in place, so after this point the columns are no longer in scenario
                // order.
                Array.Sort(ordenado);
                faixas.Add(new FaixaDoAno(ano,
                    Percentil(ordenado, 0.10), Percentil(ordenado, 0.25), Percentil(ordenado, 0.50),
                    Percentil(ordenado, 0.75), Percentil(ordenado, 0.90)));
            }

            return new Simulacao(faixas, numeroFire, alvoConhecido,
                Fracao(alcancaram, cenarios), Fracao(terminaramAcima, cenarios),
                cenarios, semente, volatilidadeAnual, retornoAnual, taxa, seed);
        });

    /// <summary>
    /// Uma trajetória ano a ano. O retorno só se aplica à parte positiva do saldo; sobre a parte negativa
    /// sem contrato incidem, se informados, os juros do saldo negativo.
    /// </summary>
    private (List<AnoProjetado> Anos, int? AnoFire) Trajetoria(SeedDaProjecao seed, int anos, decimal reajuste,
        decimal numeroFire, bool alvoConhecido, Func<int, decimal> retornoDoAno, decimal despesaAlvo,
        decimal? jurosDoSaldoNegativo)
    {
        var inflacao = seed.InflacaoAnual.Valor;
        var lista = new List<AnoProjetado>(anos + 1);
        var saldo = seed.PatrimonioInicial.Valor;
        // MinimoDeMesesDeHistorico doubles as months per year here and in every annualization of
        // this class. Changing the window size also changes these conversions.
        var aporteAnual = seed.AporteMensal.Valor * MinimoDeMesesDeHistorico;
        int? anoFire = null;

        // Year 0 is today: nominal equals real and there is no contribution.
        lista.Add(new AnoProjetado(0, Arredonda(saldo), Arredonda(saldo), 0m, seed.DespesaAnual.Valor));
        if (alvoConhecido && saldo >= numeroFire) anoFire = 0;

        for (int ano = 1; ano <= anos; ano++)
        {
            var positivo = Math.Max(saldo, 0m);
            var negativo = Math.Min(saldo, 0m);
            // Interest is charged only on the part of the start-of-year balance that remains
            // negative after adding the seed's contracted balance for that year. The result is
            // zero or negative, so adding it deepens the debt.
            var juros = jurosDoSaldoNegativo is decimal taxaNegativa && taxaNegativa > 0m
                ? Math.Min(saldo + seed.SaldoContratadoNoAno(ano), 0m) * taxaNegativa
                : 0m;
            var aporte = aporteAnual + seed.AjusteDoAporteNoAno(ano);
            // The return multiplies only the positive part. A negative balance is carried
            // unchanged apart from the interest above.
            saldo = positivo * (1m + retornoDoAno(ano)) + negativo + juros + aporte;
            var fator = Pow(1m + inflacao, ano);
            // The real value deflates by the compounded inflation. Example: 110,000 in year 2 at
            // 0.05 gives 110,000 ÷ 1.1025 ≈ 99,773.24. The factor is zero only at inflation −1,
            // where the nominal value is kept.
            var real = fator == 0m ? saldo : saldo / fator;
            lista.Add(new AnoProjetado(ano, Arredonda(saldo), Arredonda(real), Arredonda(aporte),
                Arredonda(despesaAlvo * fator)));
            // Only the first year whose real value reaches the number is kept. Later dips are
            // found by Projetar.
            if (alvoConhecido && !anoFire.HasValue && real >= numeroFire) anoFire = ano;
            // The growth is applied after use, so year 1 contributes the plain annual amount.
            // Example: 1,000 a month gives 12,000 in year 1 and 12,480 in year 2 at 0.04. The
            // per-year adjustment from the seed is added on top and is not compounded.
            aporteAnual *= 1m + reajuste;
        }

        return (lista, anoFire);
    }

    private (decimal Receita, decimal Despesa, int Meses, ForaDoHistorico Fora) ReceitaEDespesa(
        string deComp, string ateComp)
    {
        var (receita, despesa, meses, fora) = ReceitaEDespesaComMeses(deComp, ateComp);
        return (receita, despesa, meses.Count, fora);
    }

    /// <summary>
    /// Receita e despesa de consumo em reais, das contas de pessoas físicas, entre as duas competências;
    /// o que não pôde ser medido (data inválida, sem categoria, sinal contrário à natureza) é contado à parte.
    /// </summary>
    private (decimal Receita, decimal Despesa, IReadOnlySet<string> Meses, ForaDoHistorico Fora)
        ReceitaEDespesaComMeses(string deComp, string ateComp)
    {
        decimal receita = 0m;
        decimal despesa = 0m;
        var meses = new HashSet<string>();
        int semCategoria = 0;
        int dataInvalida = 0;
        int sinalContrario = 0;
        decimal valorSemCategoria = 0m;
        decimal valorSinalContrario = 0m;

        // Only BRL accounts not owned by a legal entity are read. A missing currency counts as BRL
        // and a missing owner counts as a natural person.
        var linhas = _conn.Query<(string Data, decimal Valor, string? Natureza)>(
            "SELECT l.data AS Data, l.valor AS Valor, " + EntreFamiliaEEmpresa.SqlNaturezaEfetiva("l", "c") +
            " AS Natureza FROM lancamento_por_parte l " +
            "LEFT JOIN categoria c ON c.id = l.categoria_id " +
            "WHERE substr(l.data,1,7) >= @deComp AND substr(l.data,1,7) <= @ateComp AND " +
            EntreFamiliaEEmpresa.SqlNaoEhTrocaDeBolso("l", "c") +
            " AND COALESCE(c.nao_consumo, 0) = 0 " +
            "AND l.conta_id IN (SELECT k.id FROM conta k LEFT JOIN pessoa pk ON pk.id = k.pessoa_id " +
            "WHERE COALESCE(k.moeda,'BRL') = 'BRL' AND COALESCE(pk.natureza,'fisica') <> 'juridica')",
            new { deComp, ateComp });

        foreach (var (data, valor, natureza) in linhas)
        {
            // Checks run in this order, so a row with an invalid date and no category is counted
            // only as an invalid date.
            if (!DataCalendario.EhValida(data))
            {
                dataInvalida++;
            }
            else if (natureza == null)
            {
                semCategoria++;
                valorSemCategoria += Math.Abs(valor);
            }
            else if (!(natureza == "receita" && valor > 0m || natureza == "despesa" && valor < 0m))
            {
                sinalContrario++;
                valorSinalContrario += Math.Abs(valor);
            }
            else
            {
                // A month counts only when it has a measured entry, and the date is sliced only
                // after validation.
                meses.Add(data[..7]);
                if (natureza == "receita") receita += valor;
                else despesa += -valor;
            }
        }

        return (receita, despesa, meses,
            new ForaDoHistorico(semCategoria, valorSemCategoria, dataInvalida, sinalContrario, valorSinalContrario));
    }

    /// <summary>
    /// O IPCA acumulado entre as duas competências, inclusive; <c>null</c> se faltar algum mês da série.
    /// </summary>
    public decimal? IpcaAcumulado(string deComp, string ateComp)
    {
        // Duplicate rows for a month keep the first.
        var porMes = new SerieIndiceRepository(_conn, _timing).Entre("ipca", deComp, ateComp)
            .GroupBy(v => v.Competencia)
            .ToDictionary(g => g.Key, g => g.First().Variacao);

        decimal fator = 1m;
        for (var comp = deComp; string.CompareOrdinal(comp, ateComp) <= 0; comp = CorrecaoDoAlvoService.Proxima(comp))
        {
            // One missing month makes the whole accumulation null rather than partial.
            if (!porMes.TryGetValue(comp, out var variacao)) return null;
            // Monthly variations compound. Example: 0.004 then 0.005 gives 1.004 × 1.005 − 1 =
            // 0.00902. An empty range returns 0.
            fator *= 1m + variacao;
        }
        return Math.Round(fator - 1m, 6, MidpointRounding.AwayFromZero);
    }

    private static string Anterior(string competencia)
    {
        // This expects yyyy-MM. January wraps to December of the previous year.
        int ano = int.Parse(competencia[..4]);
        int mes = int.Parse(competencia.Substring(5, 2));
        return mes != 1 ? $"{ano:D4}-{mes - 1:D2}" : $"{ano - 1:D4}-12";
    }

    private static string Fmt(decimal v) => v.ToString("N2", Br);

    /// <summary>
    /// yyyy-MM becomes MM/yyyy. Shorter strings are returned unchanged.
    /// </summary>
    private static string MesBr(string competencia) =>
        competencia.Length < 7 ? competencia : competencia.Substring(5, 2) + "/" + competencia[..4];

    /// <summary>
    /// This is the nearest rank at round(p·(n − 1)). Example: P10 of 10,000 values reads index
    /// round(999.9) = 1000. At least one scenario is required.
    /// </summary>
    private static decimal Percentil(decimal[] ordenado, double p) =>
        ordenado[(int)Math.Round(p * (ordenado.Length - 1), MidpointRounding.AwayFromZero)];

    /// <summary>
    /// Example: 7,312 of 10,000 gives 0.7312.
    /// </summary>
    private static decimal Fracao(int quantos, int total) =>
        Math.Round((decimal)quantos / total, 4, MidpointRounding.AwayFromZero);

    private static decimal Arredonda(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Multiplication is in decimal, and exponents of zero or below return 1.
    /// </summary>
    private static decimal Pow(decimal b, int e)
    {
        decimal resultado = 1m;
        for (int i = 0; i < e; i++) resultado *= b;
        return resultado;
    }

    /// <summary>
    /// Gerador determinístico pela semente, para que a mesma simulação dê sempre a mesma faixa.
    /// </summary>
    private sealed class DadoDaCasa
    {
        private ulong _s;

        public DadoDaCasa(int semente)
        {
            _s = (ulong)semente * 11400714819323198485UL + 1UL;
        }

        private double Uniforme()
        {
            _s += 11400714819323198485UL;
            ulong z = _s;
            z = (z ^ (z >> 30)) * 13787848793156543929UL;
            z = (z ^ (z >> 27)) * 10723151780598845931UL;
            // The shift drops low bits, and the +0.5 keeps the result above zero, so Log in Normal
            // never receives zero.
            return (((z ^ (z >> 31)) >> 11) + 0.5) * 1.1102230246251565e-16;
        }

        /// <summary>
        /// Each normal value consumes two uniform draws.
        /// </summary>
        public double Normal() =>
            Math.Sqrt(-2d * Math.Log(Uniforme())) * Math.Cos(6.283185307179586 * Uniforme());
    }
}
