/*
 * Builds two sections of the tax-return mirror: variable income and exempt income. Both start from
 * the ficha that DasApuracoes returns for the year and then add lines or warnings taken straight
 * from the database through _conn, filtered by the person scope in _escopo. Variable income only
 * gains a warning listing months that have sales but no stored computation. Exempt income adds
 * stock and crypto exempt gains read from the stored computation JSON and dividends grouped by
 * paying company, then rebuilds the caveat text and raises SemValor for items that still have no
 * value. Small helpers format quantities and rebuild foreign positions from cost events.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using BRABELIX.Contracts;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Motores;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

public sealed partial class EspelhoDirpfService
{
    /// <summary>
    /// Exactly 1 gives the singular; 0 and every other count give the plural.
    /// </summary>
    private static string FicaFora(int n) => n != 1 ? "ficaram fora" : "ficou fora";

    /// <summary>
    /// Whole quantities are printed with group separators and no decimals, such as 1500 as "1.500"
    /// under a pt-BR culture. Fractional ones keep up to six decimals with trailing zeros dropped,
    /// so 2.50 prints as "2,5".
    /// </summary>
    private static string Qtd(decimal q) =>
        q == Math.Truncate(q) ? q.ToString("N0", Br) : q.ToString("0.######", Br);

    /// <summary>
    /// Only aporte and alienacao events up to and including ateIso are replayed, ordered by date
    /// and then id so that same-day events keep their insertion order. The date filter compares
    /// text, so it relies on ISO-formatted dates. The stored text values are parsed with the
    /// invariant culture, and a malformed value throws.
    /// </summary>
    private PosicaoExteriorPorCusto PosicaoExteriorAte(long aplicacaoExteriorId, string ateIso) =>
        ExteriorCustoMotor.Posicao(_conn.Query<(string, string, string, string)>(
                "SELECT tipo, data, quantidade, valor_brl FROM evento_exterior WHERE aplicacao_exterior_id=@id AND tipo IN ('aporte','alienacao') AND data <= @ate ORDER BY data, id",
                new { id = aplicacaoExteriorId, ate = ateIso })
            .Select(m => new MovimentoExterior(m.Item1, m.Item2,
                decimal.Parse(m.Item3, CultureInfo.InvariantCulture),
                decimal.Parse(m.Item4, CultureInfo.InvariantCulture)))
            .ToList());

    /// <summary>
    /// Same replay, but on the foreign-currency value. That value is parsed with
    /// NumberStyles.Float, which accepts exponent notation, while the quantity keeps the default
    /// number style.
    /// </summary>
    private PosicaoExteriorPorCusto PosicaoExteriorEmMoedaAte(long aplicacaoExteriorId, string ateIso) =>
        ExteriorCustoMotor.Posicao(_conn.Query<(string, string, string, string)>(
                "SELECT tipo, data, quantidade, valor_moeda FROM evento_exterior WHERE aplicacao_exterior_id=@id AND tipo IN ('aporte','alienacao') AND data <= @ate ORDER BY data, id",
                new { id = aplicacaoExteriorId, ate = ateIso })
            .Select(m => new MovimentoExterior(m.Item1, m.Item2,
                decimal.Parse(m.Item3, CultureInfo.InvariantCulture),
                decimal.Parse(m.Item4, NumberStyles.Float, CultureInfo.InvariantCulture)))
            .ToList());

    private FichaEspelho RendaVariavel(int ano, long? declaracaoId)
    {
        var ficha = DasApuracoes(ano, "rv", "Renda Variável", "Ficha Renda Variável", declaracaoId);
        // A month counts as computed only when some existing line's description exactly equals its
        // "MM/yyyy" label.
        var apurados = ficha.Linhas.Select(l => l.Descricao).ToHashSet();
        // The month is cut from characters 5–6 of the date, so "2024-03-15" becomes "03/2024".
        // Dates shorter than 7 characters are skipped, as are sales on accounts whose owner is
        // outside the scope.
        var semApuracao = _conn.Query<(string, long?)>(
                "SELECT data, conta_id FROM operacao WHERE tipo='venda' AND substr(data,1,4)=@a",
                new { a = ano.ToString("D4") })
            .Where(v => v.Item1.Length >= 7 && _escopo.Inclui(DonoDaConta(v.Item2)))
            .Select(v => $"{v.Item1.Substring(5, 2)}/{ano}")
            .Distinct(StringComparer.Ordinal)
            .Where(m => !apurados.Contains(m))
            .OrderBy(m => m, StringComparer.Ordinal)
            .ToList();
        // With no gaps, the ficha is returned untouched.
        if (semApuracao.Count == 0) return ficha;

        var aviso = Plural.De(semApuracao.Count, "mês", "meses") + " com venda e SEM apuração gravada: " +
            string.Join(", ", semApuracao) +
            " — apure e grave em IRPF › Apuração de renda variável (o ganho isento de ações vai à ficha Rendimentos Isentos depois de gravar).";
        // Each uncomputed month adds one to SemValor. The warning is appended after any existing
        // caveat, separated by a space.
        return ficha with
        {
            SemValor = ficha.SemValor + semApuracao.Count,
            Ressalva = ficha.Ressalva == null ? aviso : ficha.Ressalva + " " + aviso,
        };
    }

    private FichaEspelho RendimentosIsentos(int ano, long? declaracaoId)
    {
        var ficha = DasApuracoes(ano, "isento", "Rendimentos Isentos e Não Tributáveis", "Ficha 9", declaracaoId);
        var pt = CultureInfo.GetCultureInfo("pt-BR");

        var totalAcoes = 0m;
        var mesesAcoes = new List<string>();
        var gravadasAntigas = new List<string>();
        // Computations with no month sort as 0, so an annual one comes first. Its label is just
        // the year.
        foreach (var apuracao in EscolherApuracoes(ano, "rv", declaracaoId).Item1
                     .OrderBy(a => a.CompetenciaMes.GetValueOrDefault()))
        {
            var rotulo = apuracao.CompetenciaMes is { } mes ? $"{mes:D2}/{ano}" : $"{ano}";
            // Computations that have ganho_isento are summed when it is positive. Only those
            // lacking it and whose vendas is above 0 and at most 20,000 are flagged for re-saving.
            if (LerDoJson(apuracao.ComputadoJson, "ganho_isento") is { } ganho)
            {
                if (ganho > 0m)
                {
                    totalAcoes += ganho;
                    mesesAcoes.Add(rotulo + ": " + ganho.ToString("N2", pt));
                }
            }
            else if (LerDoJson(apuracao.ComputadoJson, "vendas") is { } vendas
                     && vendas > 0m && vendas <= 20000m)
            {
                gravadasAntigas.Add(rotulo);
            }
        }

        var linhas = ficha.Linhas.ToList();
        // The total is rounded once after summing the unrounded monthly values; 0.005 rounds away
        // from zero to 0.01. The line is added only if the total is positive.
        if (totalAcoes > 0m)
            linhas.Add(new LinhaFicha(
                "Ganho líquido em ações à vista — vendas até R$ 20.000,00 no mês",
                Math.Round(totalAcoes, 2, MidpointRounding.AwayFromZero),
                "Código 20 · " + string.Join(" · ", mesesAcoes) +
                    " · «Ganhos líquidos em operações no mercado à vista de ações negociadas em bolsas de valores nas alienações realizadas até R$ 20.000,00 em cada mês, para o conjunto de ações» · lido da apuração de renda variável gravada (Lei 11.033/2004, art. 3º, I)",
                null,
                true));

        var totalCripto = 0m;
        var mesesCripto = new List<string>();
        var apuracoesCripto = EscolherApuracoes(ano, "cripto", declaracaoId).Item1;
        var criptoSemApuracao = new List<string>();
        try
        {
            // The key is the two-digit month. A computation with no month becomes "00", which
            // never matches a sale month, so it does not cover any month.
            var gravadosCripto = apuracoesCripto
                .Select(a => a.CompetenciaMes.GetValueOrDefault().ToString("D2"))
                .ToHashSet();
            // Crypto operations are scoped by their pessoa_id directly rather than through the
            // account owner. Any SqliteException from this query leaves the list empty, and the
            // section is built without this warning.
            criptoSemApuracao = _conn.Query<(string, long?)>(
                    "SELECT data AS Data, pessoa_id AS PessoaId FROM cripto_operacao WHERE tipo IN ('venda','permuta') AND substr(data,1,4)=@a",
                    new { a = ano.ToString("D4") })
                .Where(x => x.Item1.Length >= 7 && _escopo.Inclui(x.Item2))
                .Select(x => x.Item1.Substring(5, 2))
                .Distinct(StringComparer.Ordinal)
                .Where(m => !gravadosCripto.Contains(m))
                .OrderBy(m => m, StringComparer.Ordinal)
                .Select(m => $"{m}/{ano}")
                .ToList();
        }
        catch (SqliteException)
        {
        }

        foreach (var apuracao in apuracoesCripto.OrderBy(a => a.CompetenciaMes.GetValueOrDefault()))
        {
            var ganhoIsento = 0m;
            try
            {
                // Only custody entries whose isento is literally true and whose ganho is a JSON
                // number are added. Malformed JSON skips the whole computation through the
                // continue.
                using var doc = JsonDocument.Parse(apuracao.ComputadoJson);
                if (doc.RootElement.TryGetProperty("por_custodia", out var custodias)
                    && custodias.ValueKind == JsonValueKind.Array)
                {
                    foreach (var custodia in custodias.EnumerateArray())
                    {
                        if (custodia.TryGetProperty("isento", out var isento) && isento.ValueKind == JsonValueKind.True
                            && custodia.TryGetProperty("ganho", out var ganho) && ganho.ValueKind == JsonValueKind.Number)
                            ganhoIsento += ganho.GetDecimal();
                    }
                }
            }
            catch (JsonException)
            {
                continue;
            }
            // A month whose exempt entries sum to zero or less gets no label in the line's detail.
            if (ganhoIsento > 0m)
            {
                totalCripto += ganhoIsento;
                var rotulo = apuracao.CompetenciaMes is { } mes ? $"{mes:D2}/{ano}" : $"{ano}";
                mesesCripto.Add(rotulo + ": " + ganhoIsento.ToString("N2", pt));
            }
        }

        if (totalCripto > 0m)
            linhas.Add(new LinhaFicha(
                "Ganho isento de criptoativo — alienações até R$ 35.000,00 no mês",
                Math.Round(totalCripto, 2, MidpointRounding.AwayFromZero),
                "Código 05 · " + string.Join(" · ", mesesCripto) +
                    " · «Ganho de capital na alienação de bem, direito ou conjunto de bens ou direitos da mesma natureza, alienados em um mesmo mês, de valor total de alienação até R$ 35.000,00» · lido da apuração de cripto gravada (custódia nacional; a do exterior é aplicação financeira, Lei 14.754/2023)",
                null,
                true));

        // When the repository reports the link, a blank or missing fonte_pagadora falls back to
        // the first linked distribution's company name, plus " · CNPJ …" only when that CNPJ is
        // not blank.
        var fonteSql = new DistribuicaoPjRepository(_conn).TemLigacaoAoLancamento()
            ? "COALESCE(NULLIF(TRIM(l.fonte_pagadora),''), (SELECT pj_.nome || COALESCE(' · CNPJ ' || NULLIF(TRIM(pj_.cnpj),''), '') FROM distribuicao_pj d_ JOIN pessoa_juridica pj_ ON pj_.id = d_.pj_id WHERE d_.lancamento_id = l.id ORDER BY d_.id LIMIT 1))"
            : "l.fonte_pagadora";
        // Value and IRRF come back as text and are converted later by ValorOuZero. Only positive
        // values on Brazilian accounts within the year's date lens are kept.
        var dividendos = _conn.Query<(string, string, string, long?)>(
                "SELECT l.valor AS ValorTexto, l.ir_retido AS IrTexto, " + fonteSql +
                " AS Fonte, l.conta_id AS ContaId FROM lancamento_por_parte l JOIN categoria c ON c.id = l.categoria_id WHERE c.tratamento = 'dividendo_pj' AND " +
                BRABELIX.Data.Services.EntreEmpresaESocioService.ContaNoFiscal("l") +
                " AND CAST(l.valor AS REAL) > 0 AND " + DividendoDoExterior.SqlContaNoBrasil("l.conta_id") +
                " AND substr(l.data,1,4)=@anoTexto AND " + DataCalendario.SqlLente("l.data"),
                new { anoTexto = ano.ToString("D4") })
            .ToList();
        // Foreign-account dividends are only counted, and only those in scope, for the caveat that
        // sends them to Bens e Direitos.
        var dividendosExterior = _conn.Query<long?>(
                "SELECT l.conta_id FROM lancamento_por_parte l JOIN categoria c ON c.id = l.categoria_id WHERE c.tratamento = 'dividendo_pj' AND " +
                BRABELIX.Data.Services.EntreEmpresaESocioService.ContaNoFiscal("l") +
                " AND CAST(l.valor AS REAL) > 0 AND " + DividendoDoExterior.SqlContaDoExterior("l.conta_id") +
                " AND substr(l.data,1,4)=@anoTexto AND " + DataCalendario.SqlLente("l.data"),
                new { anoTexto = ano.ToString("D4") })
            .Count(conta => _escopo.Inclui(DonoDaConta(conta)));
        // These are counted before the scope filter below drops them, so the caveat can report how
        // many were left out.
        var dividendosForaDoEscopo = dividendos.Count(x => !_escopo.Inclui(DonoDaConta(x.Item4)));

        // Null and blank sources share the "" group, which sorts first under ordinal ordering.
        // Sources that differ only in surrounding spaces merge.
        foreach (var grupo in dividendos
                     .Where(x => _escopo.Inclui(DonoDaConta(x.Item4)))
                     .ToList()
                     .GroupBy(x => (x.Item3 ?? "").Trim())
                     .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var bruto = grupo.Sum(x => ValorOuZero(x.Item1));
            var irrf = grupo.Sum(x => ValorOuZero(x.Item2));
            // From 2026 the withheld tax is reported for the tax-paid section. Before that, any
            // withholding is flagged for checking, and an empty one adds no text.
            var sobreIrrf = ano >= 2026
                ? irrf > 0m
                    ? " · IRRF retido na fonte " + irrf.ToString("N2", pt) + " (art. 6º-A da Lei 9.249/1995, pela Lei 15.270/2025 — vai à ficha de imposto pago)"
                    : " · sem IRRF informado"
                : irrf > 0m
                    ? " · IRRF informado " + irrf.ToString("N2", pt) + " num ano SEM retenção sobre dividendos (até 31/12/2025) — confira o informe"
                    : "";
            linhas.Add(new LinhaFicha(
                "Lucros e dividendos recebidos" + (grupo.Key.Length > 0 ? " — " + grupo.Key : ""),
                Math.Round(bruto, 2, MidpointRounding.AwayFromZero),
                "Código 09 · o BRUTO distribuído pela pessoa jurídica" +
                    (grupo.Key.Length == 0 ? " (fonte pagadora não informada no lançamento)" : "") +
                    sobreIrrf + " · Lei 9.249/1995, art. 10",
                null,
                true));
        }

        var lciLca = AplicacoesComRealizacaoNoAno(ano, true);
        // Unlike RendaVariavel, this replaces the caveat from DasApuracoes instead of appending to
        // it. Each optional sentence appears only when its list or count is non-zero.
        var ressalva =
            "O ganho isento de ações, código 20, é lido da apuração de renda variável gravada; o ganho isento de criptoativo, código 05, da apuração de cripto gravada; os lucros e dividendos de PJ, código 09, dos lançamentos na categoria de dividendos (o IRRF do art. 6º-A, desde 2026, dito na linha). Os demais rendimentos isentos ainda não entram nesta ficha: LCI, LCA, CRI, CRA, poupança e outros — vazio aqui NÃO significa «sem rendimentos isentos»." +
            (dividendosForaDoEscopo > 0
                ? " " + ForaDoEscopo(dividendosForaDoEscopo, "distribuição de lucros", "distribuições de lucros").Trim()
                : "") +
            (dividendosExterior > 0
                ? " " + Plural.De(dividendosExterior, "dividendo recebido em conta do exterior ficou", "dividendos recebidos em conta do exterior ficaram") +
                  " fora desta ficha: o dividendo de empresa de fora vai pelo bem do exterior, em Bens e Direitos (Rendimento ou Perda e Imposto pago no Exterior da aplicação)."
                : "") +
            (lciLca.Count > 0
                ? " LCI e LCA com resgate no ano, código 12: " + string.Join("; ", lciLca) +
                  " — o rendimento vem do informe de rendimentos da instituição."
                : "") +
            (criptoSemApuracao.Count > 0
                ? " Venda de criptoativo sem apuração gravada em " + string.Join(", ", criptoSemApuracao) +
                  ": apure e grave em IRPF › Apuração de cripto — o ganho isento (código 05) só entra nesta ficha depois disso."
                : "") +
            (gravadasAntigas.Count > 0
                ? " " + string.Join(", ", gravadasAntigas) +
                  ": apuração gravada antes desta versão — regrave o mês na Apuração de renda variável para o ganho isento aparecer."
                : "");
        // Only the LCI/LCA applications and the crypto months without a computation raise
        // SemValor. Foreign dividends and computations stored under the old format only add text.
        return ficha with
        {
            Linhas = linhas,
            SemValor = ficha.SemValor + lciLca.Count + criptoSemApuracao.Count,
            Ressalva = ressalva,
        };
    }

    /// <summary>
    /// For the year, isentas true lists LCI/LCA fixed-income or fund applications and false lists
    /// all other types. Each entry is summarised by summing its resgate, ir_retido and come_cotas
    /// events.
    /// </summary>
    private List<string> AplicacoesComRealizacaoNoAno(int ano, bool isentas)
    {
        var pt = CultureInfo.GetCultureInfo("pt-BR");
        try
        {
            // Applications are grouped by name, so two applications that share a name are merged
            // into one entry.
            return _conn.Query<(string, long?, string, string)>(
                    "SELECT a.nome AS Nome, a.conta_id AS ContaId, e.tipo AS Tipo, e.valor AS ValorTexto FROM evento_aplicacao e JOIN aplicacao_financeira a ON a.id = e.aplicacao_id WHERE a.classe IN ('rf','fundo') AND e.tipo IN ('resgate','ir_retido','come_cotas') AND substr(e.data,1,4)=@anoTexto AND " +
                    (isentas ? "a.tipo IN ('lci','lca')" : "a.tipo NOT IN ('lci','lca')"),
                    new { anoTexto = ano.ToString("D4") })
                .Where(x => _escopo.Inclui(DonoDaConta(x.Item2)))
                .ToList()
                .GroupBy(x => x.Item1)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g =>
                {
                    var partes = new List<string>();
                    var resgates = g.Where(x => x.Item3 == "resgate").Sum(x => ValorOuZero(x.Item4));
                    var irRetido = g.Where(x => x.Item3 == "ir_retido").Sum(x => ValorOuZero(x.Item4));
                    var comeCotas = g.Where(x => x.Item3 == "come_cotas").Sum(x => ValorOuZero(x.Item4));
                    // Zero totals are left out. An application whose three totals are all zero
                    // yields "Name ()" with empty parentheses.
                    if (resgates != 0m) partes.Add("resgates " + resgates.ToString("N2", pt));
                    if (irRetido != 0m) partes.Add("IR retido " + irRetido.ToString("N2", pt));
                    if (comeCotas != 0m) partes.Add("come-cotas " + comeCotas.ToString("N2", pt));
                    return g.Key + " (" + string.Join(", ", partes) + ")";
                })
                .ToList();
        }
        catch (SqliteException)
        {
            // A query failure yields no applications, so callers add nothing to the caveat or to
            // SemValor.
            return new List<string>();
        }
    }
}
