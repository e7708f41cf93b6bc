/*
 * Builds a household finance report from the SQLite ledger: a monthly cash statement, period
 * totals, spending by category, a money-flow diagram, a full-year grid, category trends and
 * net-worth points. Every ledger-based report reads its rows through Linhas, which picks one of
 * three SQL sources from Recorte (family, companies or one person), drops rows whose date fails
 * validation and classifies each row's nature and its role between family and company. The report
 * methods then bucket those rows by month, category or flow node and round the results to cents
 * through Dinheiro. GradeDoAno combines FluxoDeCaixa, the category tree in Arvore and the
 * month-end balances, and splits the months still to come into realized and forecast parts. All
 * methods share the connection and the day fixed as today at construction. Recorte is init-only,
 * so it is fixed before any report runs.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>O relatório gerencial da família: um demonstrativo mensal e um consolidado do que entrou no caixa, saiu e sobrou, com os gastos por categoria, o fluxo do dinheiro, a grade do ano e a evolução do patrimônio.</summary>
public sealed class RelatorioGerencialService
{
    /// <summary>Marca as linhas de empréstimo: a categoria de parcela de empréstimo ou a de financiamento cujo contrato não tem bem vinculado.</summary>
    private const string SqlDeEmprestimo = "(CASE WHEN c.codigo = 'V2-11-02-07' OR (c.codigo = 'V2-11-02-03' AND l.parcela_id IN (SELECT p_.id FROM parcela p_ JOIN contrato_financiamento cf_ ON cf_.id = p_.contrato_id WHERE cf_.bem_id IS NULL)) THEN 1 ELSE 0 END)";

    /// <summary>O código da categoria onde entra a partida de abertura (o saldo inicial das contas).</summary>
    public const string CodigoDaAbertura = "V2-11-05-02";

    /// <summary>A preferência com a data até onde o histórico anterior à implantação foi importado.</summary>
    public const string ChaveDoCorteDaImplantacao = "implantacao.corte";

    /// <summary>O rótulo do recorte da família.</summary>
    public const string RotuloDaFamilia = "Família (pessoa física)";
    /// <summary>O rótulo do recorte de todas as empresas juntas.</summary>
    public const string RotuloDasEmpresas = "Todas as empresas (pessoa jurídica)";
    /// <summary>O sufixo do rótulo quando o recorte é uma pessoa só.</summary>
    public const string SufixoDaPessoa = " (só esta pessoa)";

    /// <summary>Quantos grupos de despesa o fluxo mostra antes de juntar o resto em «Outros».</summary>
    public const int GruposNoFluxo = 8;

    /// <summary>Quantas origens de entrada o fluxo mostra antes de juntar o resto.</summary>
    public const int ReceitasNoFluxo = 5;

    /// <summary>O nó do fluxo para o que ficou guardado: aplicação, amortização e previdência.</summary>
    public const string NoGuardado = "Guardado (aporte, amortização, previdência)";

    /// <summary>O nó para o patrimônio que virou dinheiro na conta.</summary>
    public const string NoResgates = "Resgates (patrimônio virando dinheiro)";

    /// <summary>O nó de saída para o que entrou e ficou na conta.</summary>
    public const string NoSobrou = "Sobrou na conta";

    /// <summary>O nó de entrada para o que saiu acima do que entrou no período.</summary>
    public const string NoDoQueJaTinha = "Do que você já tinha (saiu mais do que entrou)";

    /// <summary>Os códigos das categorias de empréstimo tomado.</summary>
    public static readonly IReadOnlyList<string> CodigosDoEmprestimoTomado = new[] { "V2-11-02-05", "V2-11-02-06", "V2-19-02-03" };

    public RelatorioGerencialService(SqliteConnection conn, string? hojeIso = null, TimedExecutor? timing = null)
    {
        // Called before any query this instance runs.
        DataMapping.Ensure();
        _conn = conn;
        // With no executor given, a TimedExecutor built with null is used, so every report still
        // goes through Run.
        _timing = timing ?? new TimedExecutor(null);
        // Today is fixed here in invariant yyyy-MM-dd form, so every report from one instance
        // compares against the same day, and a caller can pass another day. The slicing [..4],
        // [5..7] and [..7] used further down relies on this layout.
        _hojeIso = hojeIso ?? DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Quem entra no relatório: a família (padrão), as empresas ou uma pessoa só.</summary>
    public RecorteDoRelatorio Recorte { get; init; } = RecorteDoRelatorio.Familia;

    private readonly SqliteConnection _conn;
    private readonly string _hojeIso;
    private readonly TimedExecutor _timing;

    /// <summary>
    /// Yields each competence from de through ate inclusive, stepping with
    /// CorrecaoDoAlvoService.Proxima, and stops once the ordinal text comparison puts the current
    /// key after ate. When de equals ate, exactly one key comes out. It runs lazily, and several
    /// reports enumerate it twice.
    /// </summary>
    private static IEnumerable<string> Competencias(string de, string ate)
    {
        var k = de;
        while (string.CompareOrdinal(k, ate) <= 0)
        {
            yield return k;
            k = CorrecaoDoAlvoService.Proxima(k);
        }
    }

    /// <summary>A consulta das linhas conforme o recorte.</summary>
    private string Fonte => Recorte.Empresas ? FonteDasEmpresas : Recorte.PessoaFisicaId != null ? FonteDaPessoa : FonteDaFamilia;

    /// <summary>
    /// Validates a period before any query: both ends must pass DataCalendario.EhCompetencia and
    /// the start may not come after the end, otherwise an ArgumentException is thrown naming de.
    /// </summary>
    private static void Exigir(string de, string ate)
    {
        if (!DataCalendario.EhCompetencia(de) || !DataCalendario.EhCompetencia(ate))
            throw new ArgumentException($"O período vai de um mês a outro (ex.: 2026-09 ou 09/2026): «{de}» a «{ate}» não é.", nameof(de));
        // For zero-padded year-month text the ordinal comparison matches calendar order. Equal
        // ends are allowed and give a one-month period.
        if (string.CompareOrdinal(de, ate) > 0) throw new ArgumentException($"O início do período ({de}) vem depois do fim ({ate}).", nameof(de));
    }

    /// <summary>O demonstrativo de caixa, um registro para cada mês de
    /// <paramref name="de"/> a <paramref name="ate"/>, com os meses em que não
    /// entrou nada zerados de propósito.</summary>
    public IReadOnlyList<MesDoFluxo> FluxoDeCaixa(string de, string ate) =>
        FluxoDeCaixa(de, ate, soEstes: null);

    /// <summary>O mesmo fluxo, recortado aos lançamentos de <paramref name="soEstes"/> (uma lista JSON de ids) quando ela vem.</summary>
    private IReadOnlyList<MesDoFluxo> FluxoDeCaixa(string de, string ate, string? soEstes) => _timing.Run("Relatorio.Fluxo", () =>
    {
        // Each dictionary below is keyed by the yyyy-MM prefix of a line's date and only gets keys
        // for months that had lines. Months without lines are filled with zeros when the result
        // list is built.
        Exigir(de, ate);
        var entrada = new Dictionary<string, decimal>();
        var saida = new Dictionary<string, decimal>();
        var foraQueSaiu = new Dictionary<string, decimal>();
        var foraQueEntrou = new Dictionary<string, decimal>();
        var quantosLancamentos = new Dictionary<string, int>();
        var dasEmpresas = new Dictionary<string, decimal>();
        var paraAsEmpresas = new Dictionary<string, decimal>();
        var paraOsSocios = new Dictionary<string, decimal>();
        var dosSocios = new Dictionary<string, decimal>();
        var aberturas = new Dictionary<string, decimal>();
        // The opening and counterpart categories are looked up once per call. When a lookup
        // returns null, the tests below never match and those lines are classified like any other.
        var idAbertura = CategoriaDaAbertura();
        var contrapartida = new Dictionary<string, decimal>();
        var idContrapartida = CategoriaDaContrapartida();
        foreach (var (dataIso, valor, naturezaDaCategoria, categoriaId, _, lado, _) in Linhas(de, ate, soEstes))
        {
            // The month comes from the first seven characters. Linhas has already dropped rows
            // whose date fails validation.
            var mes = dataIso[..7];
            // The count includes opening and counterpart lines, which are skipped right after
            // being counted.
            quantosLancamentos[mes] = quantosLancamentos.GetValueOrDefault(mes) + 1;
            // Opening and counterpart lines go only to their own totals and stay out of every
            // other bucket of the month.
            if (idAbertura is { } ca && categoriaId == ca) { aberturas[mes] = aberturas.GetValueOrDefault(mes) + valor; continue; }
            if (idContrapartida is { } cc && categoriaId == cc) { contrapartida[mes] = contrapartida.GetValueOrDefault(mes) + valor; continue; }
            // The role buckets are added on top of the nature classification below, not instead of
            // it: a line with role DasEmpresas and nature receita counts in both dasEmpresas and
            // entrada. Outgoing roles store the negated amount, so a payment of -300 is kept as
            // 300.
            switch (lado)
            {
                case PapelEntreFamiliaEEmpresa.DasEmpresas: dasEmpresas[mes] = dasEmpresas.GetValueOrDefault(mes) + valor; break;
                case PapelEntreFamiliaEEmpresa.ParaAsEmpresas: paraAsEmpresas[mes] = paraAsEmpresas.GetValueOrDefault(mes) + (-valor); break;
                case PapelEntreFamiliaEEmpresa.ParaOsSocios: paraOsSocios[mes] = paraOsSocios.GetValueOrDefault(mes) + (-valor); break;
                case PapelEntreFamiliaEEmpresa.DosSocios: dosSocios[mes] = dosSocios.GetValueOrDefault(mes) + valor; break;
            }
            // Nature picks the main bucket. Receita adds the signed amount to entrada. Despesa, or
            // no nature with a negative amount, adds the negated amount to saida. Any other
            // negative amount goes to foraQueSaiu, and everything else goes to foraQueEntrou,
            // including a positive line with no nature and any zero amount.
            if (naturezaDaCategoria == "receita") entrada[mes] = entrada.GetValueOrDefault(mes) + valor;
            else if (naturezaDaCategoria == "despesa" || (naturezaDaCategoria == null && valor < 0)) saida[mes] = saida.GetValueOrDefault(mes) + (-valor);
            else if (valor < 0) foraQueSaiu[mes] = foraQueSaiu.GetValueOrDefault(mes) + (-valor);
            else foraQueEntrou[mes] = foraQueEntrou.GetValueOrDefault(mes) + valor;
        }
        // Forecasts are split by sign: a negative amount is something to pay and is stored negated
        // in aVencer, and a positive one goes to aReceber.
        var aVencer = new Dictionary<string, decimal>();
        var aReceber = new Dictionary<string, decimal>();
        // Only forecasts not yet settled and not of type 'agenda' are counted. For the family view
        // only forecasts on family accounts in reais, or with no account, are counted.
        var sqlPrevisto = "SELECT data AS Data, valor AS Valor FROM previsto WHERE baixado_lancamento_id IS NULL AND tipo <> 'agenda' AND substr(data,1,7) >= @de AND substr(data,1,7) <= @ate" +
            (Recorte.Empresas ? " AND conta_id IN (SELECT k.id FROM conta k JOIN pessoa pk ON pk.id = k.pessoa_id WHERE pk.natureza = 'juridica' AND (@pj IS NULL OR pk.id = @pj))" : "") +
            (Recorte.EhDaPessoa ? " AND conta_id IN (SELECT k.id FROM conta k WHERE k.pessoa_id = @pf)" : "") +
            (!Recorte.Empresas && !Recorte.EhDaPessoa ? " AND (conta_id IS NULL OR conta_id IN (SELECT k.id FROM conta k LEFT JOIN pessoa pk ON pk.id = k.pessoa_id WHERE COALESCE(k.moeda,'BRL') = 'BRL' AND COALESCE(pk.natureza,'fisica') <> 'juridica'))" : "");
        // The SQL above is assembled from the same recorte flags as the line sources. pj and pf
        // are passed every time, even when the chosen filter does not use them.
        foreach (var (vencimentoIso, valorOrientado) in _conn.Query<(string Data, decimal Valor)>(sqlPrevisto, new { de, ate, pj = Recorte.PessoaJuridicaId, pf = Recorte.PessoaFisicaId }))
        {
            // A forecast whose date fails full validation is skipped, even though the SQL already
            // kept it by its month prefix.
            if (!DataCalendario.EhValida(vencimentoIso)) continue;
            var mes = vencimentoIso[..7];
            if (valorOrientado < 0) aVencer[mes] = aVencer.GetValueOrDefault(mes) + (-valorOrientado);
            else aReceber[mes] = aReceber.GetValueOrDefault(mes) + valorOrientado;
        }
        var linhas = new List<MesDoFluxo>();
        // One record per competence, in order, even when no line fell in that month. Values are
        // rounded to cents only here, after summing the full-precision amounts.
        foreach (var k in Competencias(de, ate))
            linhas.Add(new MesDoFluxo(k,
                Dinheiro(entrada.GetValueOrDefault(k)), Dinheiro(saida.GetValueOrDefault(k)),
                Dinheiro(foraQueSaiu.GetValueOrDefault(k)), Dinheiro(foraQueEntrou.GetValueOrDefault(k)),
                PrevistoDoMesDe(aVencer, aReceber, k),
                quantosLancamentos.GetValueOrDefault(k), Dinheiro(dasEmpresas.GetValueOrDefault(k)),
                Dinheiro(paraAsEmpresas.GetValueOrDefault(k)), Dinheiro(paraOsSocios.GetValueOrDefault(k)), Dinheiro(dosSocios.GetValueOrDefault(k)), Dinheiro(aberturas.GetValueOrDefault(k)), Dinheiro(contrapartida.GetValueOrDefault(k))));
        return linhas;
    });

    /// <summary>Os gastos (ignora receitas e o que não é consumo) de <paramref name="de"/> a
    /// <paramref name="ate"/>, agrupados por categoria e ordenados do maior para o
    /// menor, com a participação de cada uma no total do período.</summary>
    public IReadOnlyList<GastoDaCategoria> GastosPorCategoria(string de, string ate) => _timing.Run("Relatorio.PorCategoria", () =>
    {
        Exigir(de, ate);
        var porCategoria = new Dictionary<long, decimal>();
        var nomePorCategoria = new Dictionary<long, string>();
        var qtdPorCategoria = new Dictionary<long, int>();
        foreach (var (_, valor, naturezaDaCategoria, categoriaId, nomeDaCategoria, _, _) in Linhas(de, ate))
        {
            // Only spending gets past the three filters: lines of nature despesa, plus lines with
            // no nature and a negative amount. Receipts, non-consumption lines, positive lines
            // with no nature and any other nature are skipped.
            if (naturezaDaCategoria == "receita" || naturezaDaCategoria == "nao_consumo") continue;
            if (naturezaDaCategoria == null && valor >= 0) continue;
            if (naturezaDaCategoria != null && naturezaDaCategoria != "despesa") continue;
            // Lines with no category share key 0 and the label "(sem categoria)". The name is
            // rewritten on every line, so a category keeps the name from its last line.
            var categoria = categoriaId ?? 0L;
            // Amounts are negated so spending becomes positive, and a positive despesa line, such
            // as a refund, lowers its category's total.
            porCategoria[categoria] = porCategoria.GetValueOrDefault(categoria) + (-valor);
            qtdPorCategoria[categoria] = qtdPorCategoria.GetValueOrDefault(categoria) + 1;
            nomePorCategoria[categoria] = nomeDaCategoria ?? "(sem categoria)";
        }
        // The total is summed from unrounded values, before Dinheiro rounds each category.
        var total = porCategoria.Values.Sum();
        // Share example: a category with 250 in a period totalling 1000 gets Fatia 0.25, rounded
        // to four decimals. When the total is zero or negative, every share is 0.
        return porCategoria.OrderByDescending(x => x.Value).Select(x => new GastoDaCategoria(
            x.Key, nomePorCategoria[x.Key], Dinheiro(x.Value), qtdPorCategoria[x.Key])
        { Fatia = total > 0 ? Math.Round(x.Value / total, 4, MidpointRounding.AwayFromZero) : 0m }).ToList();
    });

    /// <summary>Os números do período, agregados: o que entrou, o que saiu, o que não é consumo, o que ficou sem natureza, o movimento entre a família e as empresas, as aberturas e os lançamentos com data inválida.</summary>
    public ResultadoDoPeriodo Resultado(string de, string ate) => _timing.Run("Relatorio.Resultado", () =>
    {
        // Walks the same rows as FluxoDeCaixa but sums them over the whole period. meses counts
        // the distinct months with at least one row, opening and counterpart rows included.
        Exigir(de, ate);
        decimal receita = 0, despesa = 0, naoConsumoQueSaiu = 0, naoConsumoQueEntrou = 0;
        var meses = new HashSet<string>();
        int lancamentos = 0, semNatureza = 0;
        decimal entradaSemNatureza = 0;
        decimal dasEmpresas = 0, paraAsEmpresas = 0, paraOsSocios = 0, dosSocios = 0, aberturas = 0;
        var idAbertura = CategoriaDaAbertura();
        decimal contrapartida = 0;
        var idContrapartida = CategoriaDaContrapartida();
        foreach (var (dataIso, valor, naturezaDaCategoria, categoriaId, _, lado, _) in Linhas(de, ate))
        {
            lancamentos++;
            meses.Add(dataIso[..7]);
            if (idAbertura is { } ca && categoriaId == ca) { aberturas += valor; continue; }
            if (idContrapartida is { } cc && categoriaId == cc) { contrapartida += valor; continue; }
            switch (lado)
            {
                case PapelEntreFamiliaEEmpresa.DasEmpresas: dasEmpresas += valor; break;
                case PapelEntreFamiliaEEmpresa.ParaAsEmpresas: paraAsEmpresas += -valor; break;
                case PapelEntreFamiliaEEmpresa.ParaOsSocios: paraOsSocios += -valor; break;
                case PapelEntreFamiliaEEmpresa.DosSocios: dosSocios += valor; break;
            }
            // Unlike FluxoDeCaixa, lines with no nature are counted in semNatureza: a negative one
            // still adds to despesa, while a positive one goes to entradaSemNatureza instead of an
            // outside bucket.
            if (naturezaDaCategoria == "receita") receita += valor;
            else if (naturezaDaCategoria == "despesa") despesa += -valor;
            else if (naturezaDaCategoria == "nao_consumo")
            {
                // Non-consumption is split by sign, and a zero amount lands in naoConsumoQueEntrou
                // without changing it.
                if (valor < 0) naoConsumoQueSaiu += -valor;
                else naoConsumoQueEntrou += valor;
            }
            else
            {
                semNatureza++;
                if (valor < 0) despesa += -valor;
                else entradaSemNatureza += valor;
            }
        }
        // Os lançamentos do período cuja data não passa na validação.
        var sqlDoResultado = "SELECT l.valor FROM lancamento l WHERE substr(l.data,1,7) >= @de AND substr(l.data,1,7) <= @ate AND l.transferencia_id IS NULL AND NOT " + DataCalendario.SqlLente("l.data");
        // These rows are read straight from the lancamento table with only the period and transfer
        // filters, so their count and sum are kept apart from the rows Linhas returns.
        var invalidos = _conn.Query<decimal>(sqlDoResultado, new { de, ate }).ToList();
        var lancamentosComDataInvalida = invalidos.Count;
        var somaDosLancamentosComDataInvalida = 0m; foreach (var v in invalidos) somaDosLancamentosComDataInvalida += v;
        // Every money value is rounded to cents here, while the counts are returned as they are.
        return new ResultadoDoPeriodo(de, ate, Dinheiro(receita), Dinheiro(despesa), Dinheiro(naoConsumoQueSaiu), Dinheiro(naoConsumoQueEntrou), meses.Count, lancamentos, semNatureza,
            Dinheiro(entradaSemNatureza),
            lancamentosComDataInvalida, Dinheiro(somaDosLancamentosComDataInvalida), Dinheiro(dasEmpresas), Dinheiro(paraAsEmpresas), Dinheiro(paraOsSocios), Dinheiro(dosSocios), Dinheiro(aberturas), Dinheiro(contrapartida));
    });

    /// <summary>A categoria das partidas de abertura, ou <c>null</c> quando o banco não a tem.</summary>
    private long? CategoriaDaAbertura()
    {
        // No matching row gives null, and any SqliteException from the lookup also yields null,
        // which switches the opening test off in every caller.
        try { return _conn.ExecuteScalar<long?>("SELECT id FROM categoria WHERE codigo=@CodigoDaAbertura", new { CodigoDaAbertura }); }
        catch (SqliteException) { return null; }
    }

    /// <summary>A categoria da contrapartida da planilha, ou <c>null</c> quando o banco não a tem.</summary>
    private long? CategoriaDaContrapartida()
    {
        // Same pattern as CategoriaDaAbertura, for the counterpart code.
        try { return _conn.ExecuteScalar<long?>("SELECT id FROM categoria WHERE codigo=@c", new { c = "V2-11-05-08" }); }
        catch (SqliteException) { return null; }
    }

    /// <summary>A evolução patrimonial do período, uma linha por competência: o patrimônio consolidado no último dia de cada mês (ou hoje, no mês corrente). Meses à frente de hoje ou anteriores ao primeiro dia conhecido do histórico vêm sem informação.</summary>
    public IReadOnlyList<PontoDoPatrimonio> EvolucaoPatrimonial(string de, string ate) => _timing.Run("Relatorio.Patrimonio", () =>
    {
        // Each competence is measured on its last day, capped at today. The current month is
        // therefore measured on today, and any later month is marked as ahead.
        Exigir(de, ate);
        var patrimonio = new PatrimonioService(_conn);
        var pontos = new List<PontoDoPatrimonio>();
        var hoje = _hojeIso;
        // This is null when no valid date exists at all, and then every month becomes a point
        // without information.
        var primeiroDiaConhecido = PrimeiroDiaConhecido();
        // Os saldos das datas que têm informação são lidos de uma vez.
        var datasDoLote = new List<string>();
        // First pass: it collects only the dates that will really be consolidated, using the same
        // tests as the second pass, so the balances for all of them come from a single call to
        // SaldosPorContaNasDatas.
        foreach (var competencia in Competencias(de, ate))
        {
            var ult = UltimoDiaDe(competencia);
            var u = string.CompareOrdinal(ult, hoje) > 0 ? hoje : ult;
            if (string.CompareOrdinal(competencia, hoje[..7]) <= 0 && primeiroDiaConhecido != null && string.CompareOrdinal(u, primeiroDiaConhecido) >= 0) datasDoLote.Add(u);
        }
        // The batch is stored on the PatrimonioService before the second pass calls Consolidar.
        patrimonio.SaldosJaLidos = new ExtratoService(_conn).SaldosPorContaNasDatas(datasDoLote, hoje);
        // Second pass: it repeats the date tests so each point lines up with the batch read above.
        foreach (var competencia in Competencias(de, ate))
        {
            var ult = UltimoDiaDe(competencia);
            var u = string.CompareOrdinal(ult, hoje) > 0 ? hoje : ult;
            var aFrente = string.CompareOrdinal(competencia, hoje[..7]) > 0;
            var semInfo = primeiroDiaConhecido == null || string.CompareOrdinal(u, primeiroDiaConhecido) < 0;
            // Points ahead of today or before the first known day get zero value, zero items and a
            // false flag. aFrente tells the two cases apart.
            if (aFrente || semInfo) { pontos.Add(new PontoDoPatrimonio(competencia, 0m, 0, 0, false, aFrente, "")); continue; }
            var p = patrimonio.Consolidar(u, u);
            // For companies only the legal-entity part is kept. When one company is chosen, its
            // pair comes from PjPorPessoa, or zero when it has no entry. Otherwise PjSeparada is
            // used, or zero when that is null. Other recortes take the consolidated total, item
            // count, items without value and the gap description.
            if (Recorte.Empresas)
            {
                var pj = Recorte.PessoaJuridicaId is { } one
                    ? p.PjPorPessoa.TryGetValue(one, out var par) ? (par.Valor, par.Itens) : (0m, 0)
                    : (p.PjSeparada?.Valor ?? 0m, p.PjSeparada?.Itens ?? 0);
                pontos.Add(new PontoDoPatrimonio(competencia, Dinheiro(pj.Item1), pj.Item2, 0, true, false, ""));
            }
            else pontos.Add(new PontoDoPatrimonio(competencia, Dinheiro(p.Total), p.Itens, p.SemValor, true, false, p.DescricaoDoBuraco));
        }
        return pontos;
    });

    /// <summary>O resumo dos lançamentos em reais sem categoria e fora de transferência: quantos são, o que saiu, o que entrou, o primeiro e o último dia e a conta onde mais aparecem.</summary>
    public SemCategoriaResumo SemCategoria() => _timing.Run("Relatorio.SemCategoria", () =>
    {
        // Ignores the recorte: it counts every uncategorized, non-transfer line that passes
        // DataCalendario.SqlLenteEmReais. The rows are ordered by date, so the first row gives the
        // earliest day and the last row the latest.
        var quantosSemCategoria = 0;
        decimal gastosSemCategoria = 0, entradasIndefinidas = 0;
        string? primeiroDataSemCategoria = null, ultimoDataSemCategoria = null;
        var porConta = new Dictionary<long, int>();
        const string sqlSemCategoria = "SELECT data AS Data, valor AS Valor, conta_id AS ContaId FROM lancamento WHERE categoria_id IS NULL AND transferencia_id IS NULL AND ";
        foreach (var (data, valor, contaId) in _conn.Query<(string Data, decimal Valor, long ContaId)>(sqlSemCategoria + DataCalendario.SqlLenteEmReais("data", "conta_id") + " ORDER BY data"))
        {
            quantosSemCategoria++;
            // Amounts are split by sign. A zero amount counts in the total but changes neither
            // sum.
            if (valor < 0) gastosSemCategoria += -valor;
            else entradasIndefinidas += valor;
            primeiroDataSemCategoria ??= data;
            ultimoDataSemCategoria = data;
            porConta[contaId] = porConta.GetValueOrDefault(contaId) + 1;
        }
        // The most frequent account wins, ties go to the lowest account id, and no rows gives
        // null.
        var contaMaisUsada = porConta.Count == 0 ? (long?)null : porConta.OrderByDescending(p => p.Value).ThenBy(p => p.Key).First().Key;
        return new SemCategoriaResumo(quantosSemCategoria, Dinheiro(gastosSemCategoria), Dinheiro(entradasIndefinidas), primeiroDataSemCategoria, ultimoDataSemCategoria, contaMaisUsada);
    });

    /// <summary>As linhas da família: as contas em reais de quem não é pessoa jurídica, com as transferências que cruzam para uma empresa.</summary>
    private static readonly string FonteDaFamilia =
        "SELECT l.data AS Data, l.valor AS Valor, c.natureza AS Natureza, c.id AS CategoriaId, c.nome AS Categoria, CASE WHEN " + EntreFamiliaEEmpresa.SqlOutraPontaNaEmpresa("l") + " THEN 1 ELSE 0 END AS OutraPonta, " + SqlDeEmprestimo + " AS DeEmprestimo " +
        "FROM lancamento_por_parte l LEFT JOIN categoria c ON c.id = l.categoria_id " +
        "WHERE substr(l.data,1,7) >= @de AND substr(l.data,1,7) <= @ate " +
        "AND (l.transferencia_id IS NULL OR " + EntreFamiliaEEmpresa.SqlOutraPontaNaEmpresa("l") + ") " +
        "AND l.conta_id IN (SELECT k.id FROM conta k LEFT JOIN pessoa pk ON pk.id = k.pessoa_id WHERE COALESCE(k.moeda,'BRL') = 'BRL' AND COALESCE(pk.natureza,'fisica') <> 'juridica')";

    /// <summary>As linhas das empresas (todas ou uma só), com as transferências que cruzam para a família.</summary>
    private static readonly string FonteDasEmpresas =
        "SELECT l.data AS Data, l.valor AS Valor, c.natureza AS Natureza, c.id AS CategoriaId, c.nome AS Categoria, CASE WHEN " + EntreFamiliaEEmpresa.SqlOutraPontaNaFamilia("l") + " THEN 1 ELSE 0 END AS OutraPonta, " + SqlDeEmprestimo + " AS DeEmprestimo " +
        "FROM lancamento_por_parte l LEFT JOIN categoria c ON c.id = l.categoria_id " +
        "WHERE substr(l.data,1,7) >= @de AND substr(l.data,1,7) <= @ate " +
        "AND (l.transferencia_id IS NULL OR " + EntreFamiliaEEmpresa.SqlOutraPontaNaFamilia("l") + ") " +
        "AND l.conta_id IN (SELECT k.id FROM conta k JOIN pessoa pk ON pk.id = k.pessoa_id WHERE COALESCE(k.moeda,'BRL') = 'BRL' AND pk.natureza = 'juridica' AND (@pj IS NULL OR pk.id = @pj))";

    /// <summary>As linhas de uma pessoa só: além da outra ponta numa empresa, a outra ponta na conta de outra pessoa (2) e numa conta sem titular (3).</summary>
    private static readonly string FonteDaPessoa =
        "SELECT l.data AS Data, l.valor AS Valor, c.natureza AS Natureza, c.id AS CategoriaId, c.nome AS Categoria, CASE WHEN " + EntreFamiliaEEmpresa.SqlOutraPontaNaEmpresa("l") + " THEN 1 WHEN " + EntreFamiliaEEmpresa.SqlOutraPontaEmOutraPessoa("l", "@pf") + " THEN 2 " +
        "WHEN " + EntreFamiliaEEmpresa.SqlOutraPontaEmContaSemTitular("l") + " THEN 3 ELSE 0 END AS OutraPonta, " + SqlDeEmprestimo + " AS DeEmprestimo " +
        "FROM lancamento_por_parte l LEFT JOIN categoria c ON c.id = l.categoria_id " +
        "WHERE substr(l.data,1,7) >= @de AND substr(l.data,1,7) <= @ate " +
        $"AND (l.transferencia_id IS NULL OR {EntreFamiliaEEmpresa.SqlOutraPontaNaEmpresa("l")} OR {EntreFamiliaEEmpresa.SqlOutraPontaEmOutraPessoa("l", "@pf")} OR {EntreFamiliaEEmpresa.SqlOutraPontaEmContaSemTitular("l")}) " +
        "AND l.conta_id IN (SELECT k.id FROM conta k JOIN pessoa pk ON pk.id = k.pessoa_id WHERE COALESCE(k.moeda,'BRL') = 'BRL' AND COALESCE(pk.natureza,'fisica') <> 'juridica' AND pk.id = @pf)";

    /// <summary>As linhas do período, uma por lançamento, com a natureza e o papel entre família e empresa já classificados. Linhas com data inválida ficam de fora.</summary>
    private IEnumerable<(string data, decimal valor, string? naturezaCategoria, long? categoriaId, string? nomeCategoria, PapelEntreFamiliaEEmpresa lado, bool deEmprestimo)> Linhas(string de, string ate, string? soEstes = null)
    {
        // The recorte's source runs with the period bounds and both person ids. When soEstes is
        // given, an extra AND keeps only the line ids listed in that JSON array through SQLite's
        // json_each, so "[]" returns no rows at all.
        foreach (var (DataIso, Valor, Natureza, CategoriaId, Categoria, OutraPonta, DeEmprestimo) in _conn.Query<(string DataIso, decimal Valor, string? Natureza, long? CategoriaId, string? Categoria, long OutraPonta, long DeEmprestimo)>(Fonte + (soEstes == null ? "" : " AND l.id IN (SELECT value FROM json_each(@soEstes))"), new { de, ate, pj = Recorte.PessoaJuridicaId, pf = Recorte.PessoaFisicaId, soEstes }))
        {
            // Rows whose date passes the SQL month filter but fails full validation are dropped
            // here, so every caller sees only valid dates.
            if (!DataCalendario.EhValida(DataIso)) continue;
            // Codes 2 and 3 come only from FonteDaPessoa. A non-zero transfer with another family
            // member is forced to nature nao_consumo, with its role set by sign (positive means it
            // came in). A transfer with an account without an owner gets its own role. Neither is
            // flagged as a loan.
            if (OutraPonta == 2 && Valor != decimal.Zero)
                yield return (DataIso, Valor, "nao_consumo", CategoriaId, Categoria,
                    Valor > decimal.Zero ? PapelEntreFamiliaEEmpresa.DeOutraPessoaDaFamilia : PapelEntreFamiliaEEmpresa.ParaOutraPessoaDaFamilia, false);
            else if (OutraPonta == 3 && Valor != decimal.Zero)
                yield return (DataIso, Valor, "nao_consumo", CategoriaId, Categoria, PapelEntreFamiliaEEmpresa.ComContaSemTitular, false);
            else
            {
                // Every other row, including zero-valued rows with code 2 or 3, goes through
                // EntreFamiliaEEmpresa.Classificar. It receives the recorte, whether the other end
                // crosses over, the category nature and the amount. The loan flag comes from the
                // SQL.
                var (natureza, papel) = EntreFamiliaEEmpresa.Classificar(Recorte.Empresas, OutraPonta != 0, Natureza, Valor);
                yield return (DataIso, Valor, natureza, CategoriaId, Categoria, papel, DeEmprestimo != 0);
            }
        }
    }

    /// <summary>O primeiro dia com data válida do histórico (lançamentos e bens), nunca antes do corte da implantação.</summary>
    private string? PrimeiroDiaConhecido()
    {
        // Each MIN query returns a single row, which is null when nothing matches, and nulls are
        // not kept.
        var datas = new List<string>();
        foreach (var d in _conn.Query<string?>("SELECT MIN(data) FROM lancamento WHERE " + DataCalendario.SqlLente("data")))
            if (d != null) datas.Add(d);
        foreach (var d in _conn.Query<string?>("SELECT MIN(data_aquisicao) FROM bem WHERE " + DataCalendario.SqlLente("data_aquisicao")))
            if (d != null) datas.Add(d);
        datas.RemoveAll(d => !DataCalendario.EhValida(d));
        if (datas.Count == 0) return null;
        // The result is the later of the first history date and the cut date. When the history
        // starts before the cut, the cut is returned, so earlier months are treated as having no
        // information.
        var primeira = datas.Min(StringComparer.Ordinal)!;
        var corte = CorteDaImplantacao();
        return corte == null || string.CompareOrdinal(corte, primeira) <= 0 ? primeira : corte;
    }

    /// <summary>
    /// The preference is used only when it passes DataCalendario.EhValida. Any SqliteException from
    /// either query gives null, so the first known day is simply not raised.
    /// </summary>
    private string? CorteDaImplantacao()
    {
        try
        {
            var corte = new BRABELIX.Data.Repositories.PreferenciaRepository(_conn).Obter(ChaveDoCorteDaImplantacao);
            if (DataCalendario.EhValida(corte)) return corte;
            // Sem a preferência, o último dia importado da declaração.
            var ultimo = _conn.ExecuteScalar<string?>("SELECT max(d) FROM (SELECT max(data) AS d FROM lancamento WHERE origem_id IN (SELECT id FROM origem_import WHERE tipo='dirpf') UNION ALL SELECT max(data) FROM operacao WHERE origem_id IN (SELECT id FROM origem_import WHERE tipo='dirpf') UNION ALL SELECT max(data_aplicacao) FROM aplicacao_financeira WHERE origem_id IN (SELECT id FROM origem_import WHERE tipo='dirpf'))");
            // The outer max ignores nulls, so one source with data is enough. If no valid date
            // comes out, the result is null.
            return DataCalendario.EhValida(ultimo) ? ultimo : null;
        }
        catch (SqliteException) { return null; }
    }

    /// <summary>O último dia da competência <c>yyyy-MM</c>.</summary>
    private static string UltimoDiaDe(string competencia)
    {
        // Expects yyyy-MM text. The day count comes from DateTime.DaysInMonth, so February in a
        // leap year ends on day 29.
        var ano = int.Parse(competencia[..4]);
        var mes = int.Parse(competencia[5..7]);
        return $"{ano:D4}-{mes:D2}-{DateTime.DaysInMonth(ano, mes):D2}";
    }

    /// <summary>O previsto a pagar e a receber da competência.</summary>
    private static PrevistoDoMes PrevistoDoMesDe(IReadOnlyDictionary<string, decimal> pagar, IReadOnlyDictionary<string, decimal> receber, string k) =>
        new(Dinheiro(pagar.GetValueOrDefault(k)), Dinheiro(receber.GetValueOrDefault(k)));

    /// <summary>
    /// All money in these reports goes through here: two decimals with halves away from zero, so
    /// 0.125 becomes 0.13 and -0.125 becomes -0.13.
    /// </summary>
    private static decimal Dinheiro(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>O filtro de quem aparece no relatório: a família, cada pessoa física com conta em reais, todas as empresas juntas e cada empresa.</summary>
    public static IReadOnlyList<OpcaoDeQuemDoRelatorio> OpcoesDeQuem(SqliteConnection conn)
    {
        // The family option is always first and stays even when the queries below fail.
        var opcoes = new List<OpcaoDeQuemDoRelatorio> { new(RecorteDoRelatorio.Familia, RotuloDaFamilia) };
        try
        {
            // An individual needs a non-blank name and at least one account in reais, and the
            // label is the trimmed name plus SufixoDaPessoa. A SqliteException here returns only
            // the family option.
            foreach (var (id, nome) in conn.Query<(long Id, string Nome)>(
                "SELECT p.id, p.nome FROM pessoa p WHERE COALESCE(p.natureza,'fisica') <> 'juridica' AND trim(COALESCE(p.nome,'')) <> '' AND EXISTS (SELECT 1 FROM conta k WHERE k.pessoa_id = p.id AND COALESCE(k.moeda,'BRL') = 'BRL') ORDER BY p.nome"))
                opcoes.Add(new OpcaoDeQuemDoRelatorio(RecorteDoRelatorio.DaPessoa(id), nome.Trim() + SufixoDaPessoa));
        }
        catch (SqliteException) { return opcoes; }
        List<(long Id, string Nome)> empresas;
        // Companies are listed whatever accounts they have. When there are none, the all-companies
        // option is left out entirely.
        try { empresas = conn.Query<(long Id, string Nome)>("SELECT p.id, p.nome FROM pessoa p WHERE p.natureza = 'juridica' AND trim(COALESCE(p.nome,'')) <> '' ORDER BY p.nome").AsList(); }
        catch (SqliteException) { return opcoes; }
        if (empresas.Count == 0) return opcoes;
        opcoes.Add(new OpcaoDeQuemDoRelatorio(RecorteDoRelatorio.DasEmpresas(), RotuloDasEmpresas));
        foreach (var (id, nome) in empresas) opcoes.Add(new OpcaoDeQuemDoRelatorio(RecorteDoRelatorio.DasEmpresas(id), nome.Trim() + " (empresa)"));
        return opcoes;
    }

    /// <summary>O fluxo do período pelas origens das entradas e pelos grupos de gasto, com as categorias de cada grupo. A diferença entre os dois lados entra num nó próprio: «Sobrou na conta» quando entrou mais, «Do que você já tinha» quando saiu mais.</summary>
    public FluxoDoDinheiro FluxoDoDinheiro(string de, string ate) => _timing.Run("Relatorio.FluxoDoDinheiro", () =>
    {
        Exigir(de, ate);
        // The category tree is loaded once per call and maps each category to its root group.
        var b = new Arvore(_conn);
        // Origin and group names are compared with the current culture, both as dictionary keys
        // and in the ordering below.
        var porOrigem = new Dictionary<string, decimal>(StringComparer.CurrentCulture);
        var porGrupoDoGasto = new Dictionary<string, Dictionary<long, (string nome, decimal valor, int qtd)>>(StringComparer.CurrentCulture);
        decimal dasEmpresas = 0, resgatado = 0, guardado = 0, saiuParaEmpresas = 0, entrouSemNatureza = 0, receitasBrutas = 0, despesasBrutas = 0;
        // When the report is on the companies, the crossing-over nodes are labelled as money from
        // and to the partners.
        var rotuloDasEmpresas = Recorte.Empresas ? "Dos sócios" : "Das suas empresas (pró-labore, dividendos)";
        var rotuloParaEmpresas = Recorte.Empresas ? "Para os sócios" : "Para as suas empresas";
        var idAbertura = CategoriaDaAbertura();
        decimal aberturas = 0;
        var idContrapartida = CategoriaDaContrapartida();
        decimal contrapartida = 0;
        foreach (var (_, valor, naturezaCategoria, categoriaId, nomeCategoria, lado, _) in Linhas(de, ate))
        {
            // Opening and counterpart lines stay out of every node and are returned apart as
            // SaldoInicial and ContrapartidaDaPlanilha.
            if (idAbertura is { } ca && categoriaId == ca) { aberturas += valor; continue; }
            if (idContrapartida is { } cc && categoriaId == cc) { contrapartida += valor; continue; }
            // Every receipt counts in receitasBrutas. Receipts with role DasEmpresas feed the
            // company node, and the rest are grouped by the root of their category, or under "Sem
            // categoria" when they have none.
            if (naturezaCategoria == "receita")
            {
                receitasBrutas += valor;
                if (lado == PapelEntreFamiliaEEmpresa.DasEmpresas) dasEmpresas += valor;
                else
                {
                    var origem = categoriaId is { } idDaReceita ? b.Grupo(idDaReceita) : "Sem categoria";
                    porOrigem[origem] = porOrigem.GetValueOrDefault(origem) + valor;
                }
            }
            else if (naturezaCategoria == "despesa" || (naturezaCategoria == null && valor < 0))
            {
                // Spending is keyed by root group and then by category id, with 0 for no category.
                // Each entry holds the first name seen, the running total of negated amounts and
                // the line count. The tuple is rebuilt and stored back because a value tuple read
                // from a dictionary is a copy.
                despesasBrutas += -valor;
                var id = categoriaId ?? 0;
                var grupo = categoriaId is { } idDaDespesa ? b.Grupo(idDaDespesa) : "Sem categoria";
                if (!porGrupoDoGasto.TryGetValue(grupo, out var categorias)) porGrupoDoGasto[grupo] = categorias = new();
                (string nome, decimal valor, int qtd) atual = categorias.TryGetValue(id, out var existente) ? existente : (nomeCategoria ?? "Sem categoria", 0m, 0);
                categorias[id] = (atual.nome, atual.valor + -valor, atual.qtd + 1);
            }
            else if (naturezaCategoria == null) entrouSemNatureza += valor;
            else if (lado is not (PapelEntreFamiliaEEmpresa.DeOutraPessoaDaFamilia or PapelEntreFamiliaEEmpresa.ParaOutraPessoaDaFamilia or PapelEntreFamiliaEEmpresa.ComContaSemTitular))
            {
                // This branch holds lines with a nature other than receita or despesa, since
                // no-nature lines with a non-negative amount went to entrouSemNatureza above.
                // Transfers between family members and with accounts without an owner are left out
                // of the diagram. The rest are routed by NoDoNaoConsumo, and a zero amount with no
                // company role goes nowhere.
                switch (NoDoNaoConsumo(lado, valor))
                {
                    case TipoDoNoDoFluxo.ParaAsEmpresas: saiuParaEmpresas += -valor; break;
                    case TipoDoNoDoFluxo.DasEmpresas: dasEmpresas += valor; break;
                    case TipoDoNoDoFluxo.Guardado: guardado += -valor; break;
                    case TipoDoNoDoFluxo.Resgate: resgatado += valor; break;
                }
            }
        }
        var entradas = new List<NoDoFluxo>();
        // Only origins with a positive total are drawn, largest first, with ties broken by name.
        var origens = porOrigem.Where(r => r.Value > 0).OrderByDescending(r => r.Value).ThenBy(r => r.Key, StringComparer.CurrentCulture).ToList();
        // Juntar uma origem só em «Outras» não ajuda: nesse caso ela aparece como as demais.
        var quantasOrigens = origens.Count == ReceitasNoFluxo + 1 ? origens.Count : ReceitasNoFluxo;
        foreach (var r in origens.Take(quantasOrigens))
            entradas.Add(new NoDoFluxo(r.Key, Dinheiro(r.Value), TipoDoNoDoFluxo.Receita, Array.Empty<GastoDaCategoria>()));
        if (origens.Count > quantasOrigens)
        {
            var restoDasOrigens = origens.Skip(quantasOrigens).ToList();
            decimal restada = 0; foreach (var r in restoDasOrigens) restada += r.Value;
            entradas.Add(new NoDoFluxo($"Outras receitas ({restoDasOrigens.Count} grupos)", Dinheiro(restada), TipoDoNoDoFluxo.Outros, restoDasOrigens.Select(r => new GastoDaCategoria(0, r.Key, Dinheiro(r.Value), 0)).ToList()));
        }
        // Company money and redemptions are appended after the origins only when positive, so a
        // net non-positive total in either leaves no node.
        if (dasEmpresas > 0) entradas.Add(new NoDoFluxo(rotuloDasEmpresas, Dinheiro(dasEmpresas), TipoDoNoDoFluxo.DasEmpresas, Array.Empty<GastoDaCategoria>()));
        if (resgatado > 0) entradas.Add(new NoDoFluxo(NoResgates, Dinheiro(resgatado), TipoDoNoDoFluxo.Resgate, Array.Empty<GastoDaCategoria>()));
        var saidas = new List<NoDoFluxo>();
        // Each group total is summed before rounding, while the group's category list keeps only
        // categories whose rounded value is positive. Groups whose total is not positive are
        // dropped.
        var grupos = porGrupoDoGasto.Select(g =>
        {
            decimal total = 0;
            foreach (var c in g.Value.Values) total += c.valor;
            IReadOnlyList<GastoDaCategoria> categorias = g.Value
                .Select(c => new GastoDaCategoria(c.Key, c.Value.nome, Dinheiro(c.Value.valor), c.Value.qtd))
                .Where(c => c.Valor > 0)
                .OrderByDescending(c => c.Valor).ThenBy(c => c.Nome, StringComparer.CurrentCulture).ToList();
            return (Grupo: g.Key, Total: Dinheiro(total), Categorias: categorias);
        }).Where(g => g.Total > 0).OrderByDescending(g => g.Total).ThenBy(g => g.Grupo, StringComparer.CurrentCulture).ToList();
        // Same rule as for origins, with GruposNoFluxo: nine groups are all drawn, and ten give
        // eight groups plus "Outros (2 grupos)". The entries of that node carry the group names,
        // with id 0 and count 0.
        var quantosGrupos = grupos.Count == GruposNoFluxo + 1 ? grupos.Count : GruposNoFluxo;
        foreach (var g in grupos.Take(quantosGrupos))
            saidas.Add(new NoDoFluxo(g.Grupo, g.Total, TipoDoNoDoFluxo.Despesa, g.Categorias));
        if (grupos.Count > quantosGrupos)
        {
            var restoDasCategorias = grupos.Skip(quantosGrupos).ToList();
            decimal restado = 0; foreach (var g in restoDasCategorias) restado += g.Total;
            saidas.Add(new NoDoFluxo($"Outros ({restoDasCategorias.Count} grupos)", Dinheiro(restado), TipoDoNoDoFluxo.Outros,
                restoDasCategorias.Select(g => new GastoDaCategoria(0, g.Grupo, g.Total, 0)).ToList()));
        }
        if (guardado > 0) saidas.Add(new NoDoFluxo(NoGuardado, Dinheiro(guardado), TipoDoNoDoFluxo.Guardado, Array.Empty<GastoDaCategoria>()));
        if (saiuParaEmpresas > 0) saidas.Add(new NoDoFluxo(rotuloParaEmpresas, Dinheiro(saiuParaEmpresas), TipoDoNoDoFluxo.ParaAsEmpresas, Array.Empty<GastoDaCategoria>()));
        // Totals are summed from the rounded node values, so the balancing node below closes to
        // the cent.
        decimal totalDasEntradas = 0, totalDasSaidas = 0;
        foreach (var n in entradas) totalDasEntradas += n.Valor;
        foreach (var n in saidas) totalDasSaidas += n.Valor;
        // The difference goes to the smaller side, so both sides add up to totalMaximo. With 5000
        // in and 4200 out, a "Sobrou na conta" node of 800 is added to the outflows. With 4200 in
        // and 5000 out, the 800 is added to the inflows instead. Equal totals add no node.
        if (totalDasEntradas > totalDasSaidas)
            saidas.Add(new NoDoFluxo(NoSobrou, totalDasEntradas - totalDasSaidas, TipoDoNoDoFluxo.Sobrou, Array.Empty<GastoDaCategoria>()));
        else if (totalDasSaidas > totalDasEntradas)
            entradas.Add(new NoDoFluxo(NoDoQueJaTinha, totalDasSaidas - totalDasEntradas, TipoDoNoDoFluxo.DoQueJaTinha, Array.Empty<GastoDaCategoria>()));
        var totalMaximo = Math.Max(totalDasEntradas, totalDasSaidas);
        // receitasBrutas and despesasBrutas are raw sums taken before any node is filtered or
        // joined, so they can differ from the drawn nodes.
        return new FluxoDoDinheiro(de, ate, entradas, saidas, totalMaximo, Dinheiro(receitasBrutas), Dinheiro(despesasBrutas), Dinheiro(entrouSemNatureza))
        {
            SaldoInicial = Dinheiro(aberturas),
            ContrapartidaDaPlanilha = Dinheiro(contrapartida),
        };
    });

    /// <summary>O nó do fluxo para um lançamento que não é consumo: o que vai para as empresas ou sócios, o que vem dos sócios, e, fora do movimento entre pessoas da família, o que sai (guardado) ou entra (resgate).</summary>
    internal static TipoDoNoDoFluxo? NoDoNaoConsumo(PapelEntreFamiliaEEmpresa papel, decimal valor) => papel switch
    {
        PapelEntreFamiliaEEmpresa.ParaAsEmpresas or PapelEntreFamiliaEEmpresa.ParaOsSocios => TipoDoNoDoFluxo.ParaAsEmpresas,
        PapelEntreFamiliaEEmpresa.DosSocios => TipoDoNoDoFluxo.DasEmpresas,
        PapelEntreFamiliaEEmpresa.DeOutraPessoaDaFamilia
        or PapelEntreFamiliaEEmpresa.ParaOutraPessoaDaFamilia
        or PapelEntreFamiliaEEmpresa.ComContaSemTitular => null,
        _ when valor < 0 => TipoDoNoDoFluxo.Guardado,
        _ when valor > 0 => TipoDoNoDoFluxo.Resgate,
        _ => null,
    };

    /// <summary>As saídas do fluxo com o grupo <paramref name="grupo"/> aberto nas suas categorias; sem grupo, as saídas como estão.</summary>
    public static IReadOnlyList<NoDoFluxo> SaidasComGrupoAberto(FluxoDoDinheiro fluxo, string? grupo) => grupo == null
        ? fluxo.Saidas
        : [.. fluxo.Saidas.SelectMany(n => n.Nome == grupo && n.Abre
            ? n.Categorias.Select(c => new NoDoFluxo(n.Tipo == TipoDoNoDoFluxo.Outros ? c.Nome : n.Nome + " › " + c.Nome, c.Valor, TipoDoNoDoFluxo.Despesa, Array.Empty<GastoDaCategoria>()))
            : new[] { n })];

    /// <summary>A grade do <paramref name="ano"/> inteiro: receitas e despesas por grupo e categoria mês a mês, o guardado, os resgates, o movimento com as empresas, o saldo inicial, o previsto a vencer e o saldo no fim de cada mês. Os meses a partir do primeiro a vencer trazem como realizado só os lançamentos já baixados da instituição; o resto do mês vai para o previsto.</summary>
    public GradeDoAno GradeDoAno(int ano) => _timing.Run("Relatorio.GradeDoAno", () =>
    {
        // Years outside 1900 to 2999 are rejected before anything is read.
        if (ano is < 1900 or > 2999) throw new ArgumentException($"O ano «{ano}» não é um ano de quatro dígitos.", nameof(ano));
        var de = $"{ano:D4}-01";
        var ate = $"{ano:D4}-12";
        var anoDeHoje = int.Parse(_hojeIso[..4], CultureInfo.InvariantCulture);
        var mesDeHoje = int.Parse(_hojeIso[5..7], CultureInfo.InvariantCulture);
        // primeiroAVencer is the zero-based index of the first month whose lines are not taken in
        // full. It is 12 for a past year, 0 for a future year, and for the current year the
        // one-based number of the current month. Example: in the fifth month, indexes 0 to 4 are
        // complete, and from index 5 on only lines already realized at the institution count.
        var primeiroAVencer = ano < anoDeHoje ? 12 : ano > anoDeHoje ? 0 : mesDeHoje;
        // Os lançamentos já realizados na instituição nos meses que ainda vão vencer.
        var realizados = RealizadoDaInstituicao.Linhas(_conn, _hojeIso)
            .Where(l => l.Item3[..4] == ano.ToString("D4", CultureInfo.InvariantCulture) && int.Parse(l.Item3[5..7], CultureInfo.InvariantCulture) - 1 >= primeiroAVencer)
            .Select(l => l.Item1).ToList();
        // The realized line ids go to SQL as a JSON array, or null when there are none.
        var soEstes = realizados.Count == 0 ? null : JsonSerializer.Serialize(realizados);
        var b = new Arvore(_conn);
        // On each side, the group name maps to category ids, and each id to its name and a
        // twelve-month array. A null slot means no line that month, which stays distinct from
        // zero.
        var receitas = new Dictionary<string, Dictionary<long, (string Nome, decimal?[] Meses)>>(StringComparer.CurrentCulture);
        var despesas = new Dictionary<string, Dictionary<long, (string Nome, decimal?[] Meses)>>(StringComparer.CurrentCulture);
        var entradaDePessoa = new decimal?[12];
        var saidaParaPessoa = new decimal?[12];
        var contaSemTitular = new decimal?[12];
        var guardado = new decimal?[12];
        var resgatado = new decimal?[12];
        var tomado = new decimal?[12];
        var paraEmpresas = new decimal?[12];
        var dosSocios = new decimal?[12];
        var idAbertura = CategoriaDaAbertura();
        // Dapper expands the IN list from the code array. The ids found mark borrowed money, which
        // is told apart from other redemptions below.
        var idsDoEmprestimoTomado = _conn.Query<long>("SELECT id FROM categoria WHERE codigo IN @c", new { c = CodigosDoEmprestimoTomado }).ToHashSet();
        var parcelaDeEmprestimo = new decimal?[12];
        var entrouSemCategoria = new decimal?[12];
        var daPlanilha = new decimal?[12];
        var idContrapartida = CategoriaDaContrapartida();
        // Months before the cut take every line. The second query adds only the realized lines,
        // whose ids were picked from months at or after the cut. With no realized ids it gets "[]"
        // and returns nothing.
        var linhas = Linhas(de, ate)
            .Where(x => int.Parse(x.data[5..7], CultureInfo.InvariantCulture) - 1 < primeiroAVencer)
            .Concat(Linhas(de, ate, soEstes ?? "[]"));
        foreach (var (dataIso, valor, naturezaDaCategoria, categoriaId, nomeDaCategoria, lado, deEmprestimo) in linhas)
        {
            // Zero-based month index, the same index used by every twelve-slot array.
            var mes = int.Parse(dataIso[5..7], CultureInfo.InvariantCulture) - 1;
            // Transfers with other family members and with accounts without an owner go only to
            // their own rows. Incoming amounts stay signed and outgoing ones are negated.
            if (lado == PapelEntreFamiliaEEmpresa.DeOutraPessoaDaFamilia) Somar(entradaDePessoa, mes, valor);
            else if (lado == PapelEntreFamiliaEEmpresa.ParaOutraPessoaDaFamilia) Somar(saidaParaPessoa, mes, -valor);
            else if (lado == PapelEntreFamiliaEEmpresa.ComContaSemTitular) Somar(contaSemTitular, mes, valor);
            else
            {
                // Counterpart lines go to daPlanilha and skip everything else.
                if (idContrapartida is { } cc && categoriaId == cc) { Somar(daPlanilha, mes, valor); continue; }
                // Non-consumption lines other than openings go to the saved and moved-money rows,
                // never to the receipt or spending grids. An opening of this nature matches none
                // of the branches below either, so it lands in no array. The year's openings come
                // from the monthly flow instead.
                if (naturezaDaCategoria == "nao_consumo" && !(idAbertura is { } ca && categoriaId == ca))
                {
                    switch (NoDoNaoConsumo(lado, valor))
                    {
                        // Outgoing saved money flagged as a loan instalment by SqlDeEmprestimo
                        // gets its own row. Incoming money in a borrowed-loan category counts as a
                        // loan taken rather than a redemption.
                        case TipoDoNoDoFluxo.Guardado: Somar(deEmprestimo ? parcelaDeEmprestimo : guardado, mes, -valor); break;
                        case TipoDoNoDoFluxo.Resgate: Somar(categoriaId is { } idTomado && idsDoEmprestimoTomado.Contains(idTomado) ? tomado : resgatado, mes, valor); break;
                        case TipoDoNoDoFluxo.ParaAsEmpresas: Somar(paraEmpresas, mes, -valor); break;
                        case TipoDoNoDoFluxo.DasEmpresas: Somar(dosSocios, mes, valor); break;
                    }
                    continue;
                }
                if (naturezaDaCategoria == "receita")
                {
                    // A receipt from the companies with no category gets a fixed group and row
                    // with id 0. Other receipts are filed under the root group of their category,
                    // or under "Sem categoria".
                    var (grupo, id, nome) = lado == PapelEntreFamiliaEEmpresa.DasEmpresas && categoriaId == null
                        ? ("Das suas empresas (pró-labore, dividendos)", 0L, "Das suas empresas (pró-labore, dividendos)")
                        : categoriaId is { } idDaReceita ? (b.Grupo(idDaReceita), idDaReceita, nomeDaCategoria ?? "") : ("Sem categoria", 0L, "Sem categoria");
                    AcumularNaGrade(receitas, grupo, id, nome, mes, valor);
                }
                else if (naturezaDaCategoria == "despesa" || (naturezaDaCategoria == null && valor < 0))
                {
                    // Spending is stored as a positive amount. No-nature lines with a positive
                    // amount are kept apart in entrouSemCategoria.
                    var (grupo, id, nome) = categoriaId is { } idDaDespesa ? (b.Grupo(idDaDespesa), idDaDespesa, nomeDaCategoria ?? "") : ("Sem categoria", 0L, "Sem categoria");
                    AcumularNaGrade(despesas, grupo, id, nome, mes, -valor);
                }
                else if (naturezaDaCategoria == null && valor > 0) Somar(entrouSemCategoria, mes, valor);
            }
        }
        // The first run covers every line of each month. The second runs only when some lines were
        // realized and is limited to those ids.
        var fluxo = FluxoDeCaixa(de, ate);
        var fluxoDaFolga = soEstes == null ? null : FluxoDeCaixa(de, ate, soEstes);
        // The flow has one record per month starting in January, so index i is month i.
        MesDoFluxo? DaFolga(int i) => fluxoDaFolga?[i];
        // From the cut on, the realized fields are replaced by the realized-only flow, or by zero
        // when there is none. Fields not listed, such as the forecast and the counterpart, stay as
        // they are in the full flow.
        var meses = fluxo.Select((m, i) => i >= primeiroAVencer
            ? m with
            {
                Receita = DaFolga(i)?.Receita ?? 0m,
                Despesa = DaFolga(i)?.Despesa ?? 0m,
                ForaQueSaiu = DaFolga(i)?.ForaQueSaiu ?? 0m,
                ForaQueEntrou = DaFolga(i)?.ForaQueEntrou ?? 0m,
                Lancamentos = DaFolga(i)?.Lancamentos ?? 0,
                DasEmpresas = DaFolga(i)?.DasEmpresas ?? 0m,
                ParaAsEmpresas = DaFolga(i)?.ParaAsEmpresas ?? 0m,
                ParaOsSocios = DaFolga(i)?.ParaOsSocios ?? 0m,
                DosSocios = DaFolga(i)?.DosSocios ?? 0m,
                Aberturas = DaFolga(i)?.Aberturas ?? 0m,
            }
            : m).ToList();
        // Months without data become null in the receipt, spending and result rows rather than
        // zero.
        var receitaDoMes = meses.Select(m => m.TemDado ? m.Receita : (decimal?)null).ToList();
        var despesaDoMes = meses.Select(m => m.TemDado ? m.Despesa : (decimal?)null).ToList();
        var resultadoDoMes = meses.Select(m => m.TemDado ? m.Resultado : (decimal?)null).ToList();
        decimal totalDaReceita = 0, totalDaDespesa = 0;
        foreach (var m in meses) { totalDaReceita += m.Receita; totalDaDespesa += m.Despesa; }
        // The year totals are summed from the rounded monthly values, and the months with data are
        // counted for the grid.
        var grade = new GradeDoAno(ano, LinhasDaGrade(receitas), LinhasDaGrade(despesas), receitaDoMes, despesaDoMes, resultadoDoMes, Dinheiro(totalDaReceita), Dinheiro(totalDaDespesa), meses.Count(m => m.TemDado));
        grade = ComOGuardado(grade, guardado, resgatado, tomado, paraEmpresas, dosSocios, entradaDePessoa, saidaParaPessoa, parcelaDeEmprestimo, entrouSemCategoria, daPlanilha);
        decimal aberturasDoAno = 0;
        // Openings come only from the monthly flow. A month whose openings sum to zero shows as
        // null.
        foreach (var m in meses) aberturasDoAno += m.Aberturas;
        grade = grade with
        {
            SaldoInicialDoMes = meses.Select(m => m.Aberturas != 0m ? m.Aberturas : (decimal?)null).ToList(),
            SaldoInicialDoAno = Dinheiro(aberturasDoAno),
        };
        // The to-come rows exist only while some month of the year is still open.
        if (primeiroAVencer < 12)
        {
            // For each open month, the to-come amount is the full month minus its realized part:
            // 1000 of receipts with 300 realized shows 700. A zero difference shows as null, as do
            // all months before the cut.
            var receitaAVencer = fluxo.Select((m, i) => i < primeiroAVencer || m.Receita - (DaFolga(i)?.Receita ?? 0m) == 0m ? (decimal?)null : m.Receita - (DaFolga(i)?.Receita ?? 0m)).ToList();
            var despesaAVencer = fluxo.Select((m, i) => i < primeiroAVencer || m.Despesa - (DaFolga(i)?.Despesa ?? 0m) == 0m ? (decimal?)null : m.Despesa - (DaFolga(i)?.Despesa ?? 0m)).ToList();
            decimal receitaAVencerDoAno = 0, despesaAVencerDoAno = 0;
            foreach (var v in receitaAVencer) receitaAVencerDoAno += v.GetValueOrDefault();
            foreach (var v in despesaAVencer) despesaAVencerDoAno += v.GetValueOrDefault();
            grade = grade with
            {
                PrimeiroMesAVencer = primeiroAVencer,
                ReceitaAVencerDoMes = receitaAVencer,
                DespesaAVencerDoMes = despesaAVencer,
                ReceitaAVencerDoAno = Dinheiro(receitaAVencerDoAno),
                DespesaAVencerDoAno = Dinheiro(despesaAVencerDoAno),
            };
        }
        grade = ComOSaldoNoFimDoMes(grade, ano, primeiroAVencer);
        // For the family and company recortes the grid is complete here. A single person also gets
        // the transfers with other members and with accounts without an owner.
        if (!Recorte.EhDaPessoa) return grade;
        decimal entradaDoAno = 0, saidaDoAno = 0;
        var sobraDepois = new decimal?[12];
        for (var i = 0; i < 12; i++)
        {
            entradaDoAno += entradaDePessoa[i].GetValueOrDefault();
            saidaDoAno += saidaParaPessoa[i].GetValueOrDefault();
            // The after-transfer surplus exists only for months that have a result: the result
            // plus transfers in minus transfers out. A result of 500 with 200 in and 50 out gives
            // 650.
            if (resultadoDoMes[i] is { } resultado)
                sobraDepois[i] = Dinheiro(resultado + entradaDePessoa[i].GetValueOrDefault() - saidaParaPessoa[i].GetValueOrDefault());
        }
        // The with-expression makes a copy, and the remaining rows are set on that copy.
        var daPessoa = grade with { DaPessoa = true };
        daPessoa.TransferenciaDeEntradaDoMes = entradaDePessoa.Select(v => v is { } x ? Dinheiro(x) : (decimal?)null).ToList();
        daPessoa.TransferenciaDeSaidaDoMes = saidaParaPessoa.Select(v => v is { } x ? Dinheiro(x) : (decimal?)null).ToList();
        daPessoa.SobraDepoisDoMes = sobraDepois;
        daPessoa.TransferenciaDeEntradaDoAno = Dinheiro(entradaDoAno);
        daPessoa.TransferenciaDeSaidaDoAno = Dinheiro(saidaDoAno);
        daPessoa.ContaSemTitularDoMes = contaSemTitular.Select(v => v is { } x ? Dinheiro(x) : (decimal?)null).ToList();
        daPessoa.ContaSemTitularDoAno = Dinheiro(contaSemTitular.Sum(v => v.GetValueOrDefault()));
        daPessoa.ContasSemTitular = ContasSemTitularDaPessoa(Recorte.PessoaFisicaId!.Value, de, ate);
        return daPessoa;
    });

    /// <summary>Acrescenta à grade o guardado, os resgates, o empréstimo, o movimento com as empresas e o que ficou na conta em cada mês.</summary>
    private static GradeDoAno ComOGuardado(GradeDoAno g, decimal?[] guardado, decimal?[] resgatado, decimal?[] tomado, decimal?[] paraEmpresas, decimal?[] dosSocios, decimal?[] entradaDePessoa, decimal?[] saidaParaPessoa, decimal?[] parcelaDeEmprestimo, decimal?[] entrouSemCategoria, decimal?[] daPlanilha)
    {
        // Lista turns an array into a rounded list that keeps null for empty months. Ano sums a
        // row, treating null as zero.
        static IReadOnlyList<decimal?> Lista(decimal?[] m) => m.Select(v => v is { } x ? Dinheiro(x) : (decimal?)null).ToList();
        static decimal Ano(decimal?[] m)
        {
            decimal soma = 0;
            foreach (var v in m) soma += v.GetValueOrDefault();
            return Dinheiro(soma);
        }
        // What stayed in the account is computed only for months with a surplus. It adds money
        // from other members, redemptions, borrowed money, money from the partners, uncategorized
        // receipts and counterpart lines. It subtracts money to other members, saved money, loan
        // instalments and money sent to the companies. Example: a surplus of 500 with 200 saved
        // and 50 redeemed gives 350.
        var ficou = new decimal?[12];
        for (var i = 0; i < 12; i++)
            if (g.SobraDoMes[i] is { } sobra)
                ficou[i] = Dinheiro(sobra + entradaDePessoa[i].GetValueOrDefault() - saidaParaPessoa[i].GetValueOrDefault() - guardado[i].GetValueOrDefault() + resgatado[i].GetValueOrDefault()
                    + tomado[i].GetValueOrDefault() - parcelaDeEmprestimo[i].GetValueOrDefault() - paraEmpresas[i].GetValueOrDefault() + dosSocios[i].GetValueOrDefault()
                    + entrouSemCategoria[i].GetValueOrDefault() + daPlanilha[i].GetValueOrDefault());
        return g with
        {
            GuardadoDoMes = Lista(guardado),
            ResgatadoDoMes = Lista(resgatado),
            EmprestimoTomadoDoMes = Lista(tomado),
            SaiuParaEmpresasDoMes = Lista(paraEmpresas),
            EntrouDosSociosDoMes = Lista(dosSocios),
            FicouNaContaDoMes = ficou,
            GuardadoDoAno = Ano(guardado),
            ResgatadoDoAno = Ano(resgatado),
            EmprestimoTomadoDoAno = Ano(tomado),
            ParcelaDeEmprestimoDoMes = Lista(parcelaDeEmprestimo),
            ParcelaDeEmprestimoDoAno = Ano(parcelaDeEmprestimo),
            SaiuParaEmpresasDoAno = Ano(paraEmpresas),
            EntrouDosSociosDoAno = Ano(dosSocios),
            FicouNaContaDoAno = Ano(ficou),
            EntrouSemCategoriaDoMes = Lista(entrouSemCategoria),
            EntrouSemCategoriaDoAno = Ano(entrouSemCategoria),
            ContrapartidaDaPlanilhaDoAno = Ano(daPlanilha),
        };
    }

    /// <summary>Acrescenta à grade o saldo das contas do recorte (sem cartões) no fim de cada mês já realizado, a partir do primeiro dia com informação.</summary>
    private GradeDoAno ComOSaldoNoFimDoMes(GradeDoAno g, int ano, int primeiroAVencer)
    {
        // Accounts are picked by owner to match the recorte. Under the family recorte the join is
        // a LEFT JOIN, so an account with no owner counts as an individual's.
        var filtro = Recorte.Empresas ? "pk.natureza = 'juridica' AND (@pj IS NULL OR pk.id = @pj)"
            : Recorte.EhDaPessoa ? "COALESCE(pk.natureza,'fisica') <> 'juridica' AND pk.id = @pf"
            : "COALESCE(pk.natureza,'fisica') <> 'juridica'";
        var contas = _conn.Query<(long Id, string? CriadoEm, string? PrimeiroLancamento)>(
            "SELECT k.id, k.criado_em, (SELECT MIN(l.data) FROM lancamento l WHERE l.conta_id = k.id AND " + DataCalendario.SqlLente("l.data") + ") FROM conta k LEFT JOIN pessoa pk ON pk.id = k.pessoa_id WHERE COALESCE(k.tipo,'') <> 'cartao' AND " + filtro,
            new { pj = Recorte.PessoaJuridicaId, pf = Recorte.PessoaFisicaId }).ToList();
        var ids = contas.Select(c => c.Id).ToHashSet();
        // For each account, the earliest valid date among the first ten characters of its creation
        // stamp and its first valid line. The earliest of those across all accounts is the first
        // day with information, or null when no account has one.
        var primeiroDia = contas
            .Select(c => new[] { c.CriadoEm is { Length: >= 10 } criado ? criado[..10] : null, c.PrimeiroLancamento }
                .Where(d => d != null && DataCalendario.EhValida(d)).Min(StringComparer.Ordinal))
            .Where(d => d != null).Min(StringComparer.Ordinal);
        var datas = new string?[12];
        // Only complete months get a balance date. Each date is the month's last day capped at
        // today, and it is kept only when it falls on or after the first day.
        for (var i = 0; i < 12 && i < primeiroAVencer; i++)
        {
            var ult = UltimoDiaDe($"{ano:D4}-{i + 1:D2}");
            var u = string.CompareOrdinal(ult, _hojeIso) > 0 ? _hojeIso : ult;
            if (primeiroDia != null && string.CompareOrdinal(primeiroDia, u) <= 0) datas[i] = u;
        }
        // All dates are read in one call. Each date's balances are then filtered to the recorte's
        // accounts and their SaldoBrl values summed, with a missing value counted as zero.
        var lidos = new ExtratoService(_conn).SaldosPorContaNasDatas(datas.OfType<string>().ToList(), _hojeIso);
        var saldos = datas.Select(d =>
        {
            if (d == null) return (decimal?)null;
            decimal soma = 0;
            foreach (var s in lidos[d])
                if (ids.Contains(s.Conta.Id)) soma += s.SaldoBrl.GetValueOrDefault();
            return Dinheiro(soma);
        }).ToList();
        // The year's closing balance is the last month that has one, or null when none does.
        return g with { SaldoNoFimDoMes = saldos, SaldoNoFimDoAno = saldos.LastOrDefault(v => v.HasValue) };
    }

    /// <summary>Os nomes das contas sem titular com que a pessoa trocou transferências no período.</summary>
    private IReadOnlyList<string> ContasSemTitularDaPessoa(long pessoa, string de, string ate) =>
        _conn.Query<string>("SELECT DISTINCT co.nome FROM lancamento l JOIN conta k ON k.id = l.conta_id JOIN lancamento o ON o.transferencia_id = l.transferencia_id AND o.id <> l.id JOIN conta co ON co.id = o.conta_id WHERE l.transferencia_id IS NOT NULL AND k.pessoa_id = @pessoa AND co.pessoa_id IS NULL AND " + DataCalendario.SqlLente("l.data") + " AND substr(l.data,1,7) >= @de AND substr(l.data,1,7) <= @ate ORDER BY co.nome", new { pessoa, de, ate }).AsList();

    /// <summary>A evolução mês a mês de cada categoria de despesa, com o total e a tendência (a média dos últimos meses menos a dos primeiros). Meses sem lançamento ficam vazios; categorias sem gasto no período ficam de fora.</summary>
    public EvolucaoPorCategoria EvolucaoPorCategoria(string de, string ate) => _timing.Run("Relatorio.EvolucaoPorCategoria", () =>
    {
        Exigir(de, ate);
        var b = new Arvore(_conn);
        // Columns follow the competences of the period, and the dictionary turns a yyyy-MM key
        // into its column.
        var competencias = Competencias(de, ate).ToList();
        var colunas = competencias.Select((k, i) => (k, i)).ToDictionary(x => x.k, x => x.i, StringComparer.Ordinal);
        var comDado = new bool[competencias.Count];
        var porCategoria = new Dictionary<long, (string Nome, decimal[] Meses)>();
        var idAbertura = CategoriaDaAbertura();
        foreach (var (dataIso, valor, naturezaDaCategoria, categoriaId, nomeDaCategoria, _, _) in Linhas(de, ate))
        {
            // The source SQL only returns months from de to ate, which are exactly the keys built
            // above.
            var coluna = colunas[dataIso[..7]];
            // Openings neither mark a month as having data nor count as spending.
            if (idAbertura is { } ca && categoriaId == ca) continue;
            // Any other line, receipts included, marks its month as having data. A month with only
            // receipts therefore shows 0 for each category rather than empty.
            comDado[coluna] = true;
            if (naturezaDaCategoria == "despesa" || (naturezaDaCategoria == null && valor < 0))
            {
                var id = categoriaId ?? 0;
                if (!porCategoria.TryGetValue(id, out var serie))
                    porCategoria[id] = serie = (nomeDaCategoria ?? "Sem categoria", new decimal[competencias.Count]);
                // The tuple is a copy, but its array is the same object as in the dictionary
                // entry, so this adds to the stored series.
                serie.Meses[coluna] += -valor;
            }
        }
        var series = new List<SerieDaCategoria>();
        foreach (var (id, (nome, porMes)) in porCategoria)
        {
            var valores = Enumerable.Range(0, competencias.Count).Select(m => comDado[m] ? Dinheiro(porMes[m]) : (decimal?)null).ToList();
            decimal total = 0;
            foreach (var valor in valores) total += valor.GetValueOrDefault();
            // Categories whose period total is zero or negative, such as ones with only refunds,
            // are left out.
            if (total <= 0) continue;
            var comValor = valores.Where(x => x.HasValue).Select(x => x!.Value).ToList();
            // The trend compares equal windows at each end, each of up to three valued months and
            // at most half of them, so the windows never overlap. Example: 10, 20, 30, 40, 50, 60,
            // 70 gives a window of 3, a start of 60, an end of 180 and a trend of 40. With a
            // single valued month the window is 0 and the trend stays 0.
            var janela = Math.Min(3, comValor.Count / 2);
            var tendencia = 0m;
            if (janela > 0)
            {
                decimal inicio = 0, fim = 0;
                for (var j = 0; j < janela; j++)
                {
                    inicio += comValor[j];
                    fim += comValor[comValor.Count - 1 - j];
                }
                tendencia = Dinheiro((fim - inicio) / janela);
            }
            // Lines without a category (id 0) get the group "Sem categoria" and no mark. The
            // others take their root group and mark from the tree.
            series.Add(new SerieDaCategoria(id, nome, id == 0 ? "Sem categoria" : b.Grupo(id), id == 0 ? MarcaDoGasto.SemMarca : b.Marca(id), valores, Dinheiro(total), tendencia));
        }
        // Series are ordered by total, largest first, with ties broken by name in the current
        // culture.
        return new EvolucaoPorCategoria(competencias, series.OrderByDescending(s => s.Total).ThenBy(s => s.Nome, StringComparer.CurrentCulture).ToList());
    });

    /// <summary>A sobra acumulada mês a mês; meses sem dado ficam vazios e não mexem no acumulado.</summary>
    public static IReadOnlyList<decimal?> SobraAcumulada(IReadOnlyList<MesDoFluxo> fluxo)
    {
        // Example: results of 100, no data and -30 give 100, null and 70. An empty month neither
        // resets the sum nor adds to it.
        var acumulada = new List<decimal?>();
        decimal soma = 0;
        foreach (var m in fluxo)
        {
            if (!m.TemDado) { acumulada.Add(null); continue; }
            soma += m.Resultado;
            acumulada.Add(Dinheiro(soma));
        }
        return acumulada;
    }

    /// <summary>
    /// r is a copy of the stored tuple, but its array is the same object, so writing to r.Meses
    /// updates the grid. The first value turns a null slot into a number.
    /// </summary>
    internal static void AcumularNaGrade(Dictionary<string, Dictionary<long, (string Nome, decimal?[] Meses)>> lado, string grupo, long id, string nome, int mes, decimal v)
    {
        if (!lado.TryGetValue(grupo, out var por)) lado[grupo] = por = new();
        if (!por.TryGetValue(id, out var r)) por[id] = r = (nome, new decimal?[12]);
        r.Meses[mes] = r.Meses[mes].GetValueOrDefault() + v;
    }

    /// <summary>
    /// A null slot counts as zero before adding, so once a month is touched, even by a zero amount,
    /// it shows a value rather than empty.
    /// </summary>
    internal static void Somar(decimal?[] meses, int i, decimal v) => meses[i] = meses[i].GetValueOrDefault() + v;

    /// <summary>As linhas da grade: cada grupo seguido das suas categorias, do maior total para o menor. Um grupo com uma única categoria do mesmo nome não repete a linha.</summary>
    internal static IReadOnlyList<LinhaDaGrade> LinhasDaGrade(Dictionary<string, Dictionary<long, (string Nome, decimal?[] Meses)>> lado)
    {
        var grupos = new List<(string Grupo, LinhaDaGrade Pai, List<LinhaDaGrade> Filhas)>();
        foreach (var (grupo, categorias) in lado)
        {
            // The group row sums its categories month by month. A month stays null only when every
            // category is null there.
            var meses = new decimal?[12];
            foreach (var (_, porMes) in categorias.Values)
                for (var i = 0; i < 12; i++)
                    if (porMes[i] is { } v) meses[i] = meses[i].GetValueOrDefault() + v;
            // Child rows are rounded per month, and their totals come from TotalDoAno over the
            // unrounded months. They are ordered by total, then by name.
            var filhas = categorias.Values
                .Select(c => new LinhaDaGrade(grupo, c.Nome, c.Meses.Select(v => v is { } x ? Dinheiro(x) : (decimal?)null).ToList(), TotalDoAno(c.Meses)))
                .OrderByDescending(c => c.Total).ThenBy(c => c.Nome, StringComparer.CurrentCulture).ToList();
            var pai = new LinhaDaGrade(grupo, null, meses.Select(v => v is { } x ? Dinheiro(x) : (decimal?)null).ToList(), TotalDoAno(meses));
            grupos.Add((grupo, pai, filhas));
        }
        var linhas = new List<LinhaDaGrade>();
        // Groups follow their parent row's total, largest first, with ties broken by name.
        foreach (var (grupo, pai, filhas) in grupos.OrderByDescending(g => g.Pai.Total).ThenBy(g => g.Grupo, StringComparer.CurrentCulture))
        {
            linhas.Add(pai);
            // A group whose only category has the group's own name shows just the group row. This
            // happens when a root category is used directly, since Grupo then returns its own
            // name.
            if (filhas.Count != 1 || filhas[0].Categoria != grupo) linhas.AddRange(filhas);
        }
        return linhas;
    }

    /// <summary>
    /// Sums a row with null counted as zero and rounds once at the end.
    /// </summary>
    internal static decimal TotalDoAno(IEnumerable<decimal?> meses)
    {
        decimal soma = 0;
        foreach (var v in meses) soma += v.GetValueOrDefault();
        return Dinheiro(soma);
    }

    /// <summary>A árvore de categorias por id, lida uma vez: o grupo (a categoria-raiz) e a marca do gasto de cada uma. A subida até a raiz para em 20 níveis.</summary>
    private sealed class Arvore
    {
        /// <summary>
        /// Each category id maps to its parent id, name and budget nature, all read in one query
        /// when the tree is built.
        /// </summary>
        private readonly Dictionary<long, (long? Pai, string Nome, string Orc)> _no;

        public Arvore(SqliteConnection c) => _no = c.Query<(long Id, long? Pai, string Nome, string Orc)>("SELECT id AS Id, pai_id AS Pai, nome AS Nome, natureza_orcamento AS Orc FROM categoria").ToDictionary(x => x.Id, x => (x.Pai, x.Nome, x.Orc));

        /// <summary>
        /// Climbs the parent links from the category. The first node with no parent, or whose
        /// parent is missing from the table, names the group. After 20 steps without reaching one,
        /// as with a loop of parents, the category's own name is used, and an unknown id gives "Sem
        /// categoria".
        /// </summary>
        public string Grupo(long id)
        {
            var atual = id;
            for (var i = 0; i < 20 && _no.TryGetValue(atual, out var n); i++)
            {
                if (n.Pai is not { } pai || !_no.ContainsKey(pai)) return n.Nome;
                atual = pai;
            }
            return _no.TryGetValue(id, out var no) ? no.Nome : "Sem categoria";
        }

        /// <summary>
        /// Budget natures "essencial" and "compromisso" mark fixed spending and "lazer" marks
        /// variable spending. Any other value, or an unknown id, has no mark.
        /// </summary>
        public MarcaDoGasto Marca(long id) => !_no.TryGetValue(id, out var n) ? MarcaDoGasto.SemMarca : n.Orc switch { "essencial" or "compromisso" => MarcaDoGasto.Fixa, "lazer" => MarcaDoGasto.Variavel, _ => MarcaDoGasto.SemMarca };
    }
}
