/*
 * Builds the "Bens e Direitos" sheet for one year. Each asset from `_bens` is checked for
 * ownership on 31/12 of that year and of the year before, and for any "troca" transfer record. The
 * asset is then hidden, counted as incomplete, or written as a `LinhaFicha` with both year-end
 * values and notes. Further helpers append partner quotas and credits, loans, investments and
 * accounts, and assets entered by code, and their counts feed the sheet's total note. Static
 * helpers map asset class, account type and crypto symbol to code tuples. `CustoPonderadoNaMoeda`
 * computes the reais cost of a foreign-currency balance from `PtaxVendaAte` rates.
 */
using System.Globalization;
using Dapper;
using BRABELIX.Contracts;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Motores;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

public sealed partial class EspelhoDirpfService
{
    /// <summary>
    /// `incompletos` counts assets dropped for zero cost and `ocultos` counts assets outside the
    /// scope; both end up in the total note, and `incompletos` also goes into the count passed to
    /// `FichaEspelho`.
    /// </summary>
    private FichaEspelho BensEDireitos(int ano)
    {
        // Dates are ISO "yyyy-MM-dd" strings, so ordinal string comparison orders them by date;
        // for ano 2025 this gives "2025-12-31" and "2024-12-31".
        var corte = $"{ano:D4}-12-31";
        var anterior = $"{ano - 1:D4}-12-31";
        var linhas = new List<LinhaFicha>();
        int incompletos = 0, ocultos = 0;

        var doacoesDoProgramaBD = new DoacaoRepository(_conn);
        // The partner movements are loaded once, up to the cut-off date, and handed to
        // `SocioEEmpresaNosBens` after the loop.
        var movSocio = new EntreEmpresaESocioService(_conn).MovimentosAte(corte);
        // O grupo do bem (código e país), para as notas da linha.
        var grupos = _conn.Query<(long id, string grupo, string? pais)>(
                "SELECT id, grupo_codigo, pais FROM bem WHERE grupo_codigo IS NOT NULL")
            .ToDictionary(x => x.id);
        // Each asset goes through the same steps: skip checks, scope, exit date, cost, prior-year
        // cost, then one of three line shapes.
        foreach (var b in _bens.Listar())
        {
            // An asset for which `BemDoCodigoAntesDaVenda` returns true is skipped with no line
            // and no count.
            if (BemDoCodigoAntesDaVenda(b, ano)) continue;   // mesmo bem, outro código
            // Only donation records whose `TipoDestino` is "troca" matter here; other destinations
            // do not affect ownership below.
            var trocas = doacoesDoProgramaBD.DoBem(b.Id).Where(d => d.TipoDestino == "troca").ToList();
            var existiaA = Posse(b.Id, corte, out _);   // dono em 31/12/AA
            var existiaAnt = Posse(b.Id, anterior, out _);   // dono em 31/12/AA-1

            // Takes the last "troca" dated on or after the acquisition date, comparing ISO
            // strings, so transfers before the acquisition are ignored; it is null when there is
            // none.
            var troca = trocas.LastOrDefault(d => d.Data.CompareTo(b.DataAquisicao) >= 0);
            // Passou a outra pessoa por troca: estava no escopo em 31/12 do ano anterior
            // e não está no deste.
            bool passouAOutro = troca != null && _escopo.Inclui(existiaAnt) && !_escopo.Inclui(existiaA);
            // Veio de outra pessoa por troca: não estava no escopo em 31/12 do ano anterior
            // e está no deste.
            bool veioDeOutro = troca != null && !_escopo.Inclui(existiaAnt) && _escopo.Inclui(existiaA);
            // An asset outside the scope at year end is hidden and counted in `ocultos`. The
            // exception is one that left by troca during the year, which still gets a zero-value
            // line.
            if (!_escopo.Inclui(existiaA) && !passouAOutro) { ocultos++; continue; }

            // Alienado ou doado dentro do ano, tendo sido adquirido até 31/12.
            var dataSaida = b.DataSaida;
            // For ano 2025 and `DataSaida` "2025-06-15…", the first ten characters fall between
            // "2025-01-01" and "2025-12-31", so this is true. The length test keeps the `[..10]`
            // slice from failing on short strings.
            bool dentroNoAno =
                dataSaida is { Length: >= 10 }
                && string.CompareOrdinal(dataSaida[..10], $"{ano:D4}-01-01") >= 0
                && string.CompareOrdinal(dataSaida[..10], corte) <= 0
                && string.CompareOrdinal(b.DataAquisicao, corte) <= 0;
            // existiaA: existia em 31/12 do ano. «dentroNoAno»: foi alienado ou doado
            // no ano e já não está na carteira.
            if (!(b.ExistiaEm(corte) || dentroNoAno)) continue;
            // The cost policy is read per asset straight from the `bem` table; when the row or
            // column is missing, `Parse` receives null.
            var politica = PoliticaCustoX.Parse(_conn.QuerySingleOrDefault<string?>(
                "SELECT politica_custo FROM bem WHERE id=@id", new { id = b.Id }));
            // O custo e a regra do bem financiado, na fonte única do custo
            // (BemComponenteRepository.CustoNaFichaDeBens).
            var (semparcelas, regraFin) = _componentes.CustoNaFichaDeBens(b.Id, corte, politica);
            // Payments registered against the asset up to the cut-off are added on top of the
            // component cost.
            semparcelas += PagamentosRegistradosNoBem(b.Id, corte);
            // Com o custo zerado, o item fica fora e conta como incompleto, salvo o
            // financiado com o próprio bem em garantia sem custo de aquisição informado.
            if (semparcelas == 0m && regraFin != BemComponenteRepository.RegraDoFinanciado.ComGarantia)
            { incompletos++; continue; }

            // The prior-year column uses the same cost plus payments, taken at 31/12 of the
            // previous year, and only when the asset existed then; otherwise it is zero.
            var custoAnterior = b.ExistiaEm(anterior)
                ? _componentes.CustoNaFichaDeBens(b.Id, anterior, politica).Item1
                    + PagamentosRegistradosNoBem(b.Id, anterior)
                : 0m;

            // The market value appears only as note text, never as the line's value.
            var deMercado = b.ValorMercado.HasValue
                ? $" ({"mercado "}{b.ValorMercado.Value.ToString("N2", Br)}{" — GERENCIAL, não vai à ficha)"}" : "";
            // The financing note is appended only in the in-portfolio branch below; lines for
            // transferred, sold or donated assets do not carry it.
            string nota = regraFin switch
            {
                BemComponenteRepository.RegraDoFinanciado.ComGarantia =>
                    " · financiado com o próprio bem em garantia (alienação fiduciária, hipoteca), sem custo de aquisição informado: o valor é a entrada mais as parcelas pagas até 31/12, e a dívida não vai à ficha Dívidas e Ônus Reais (Ajuda do IRPF 2026, pp. 196-197, 209 e 237)",
                BemComponenteRepository.RegraDoFinanciado.ComGarantiaCustoDaDeclaracao =>
                    " · financiado com o próprio bem em garantia (alienação fiduciária, hipoteca): o valor é o custo declarado na declaração importada mais as parcelas pagas depois, e a dívida não vai à ficha Dívidas e Ônus Reais (Ajuda do IRPF 2026, pp. 196-197, 209 e 237)",
                BemComponenteRepository.RegraDoFinanciado.ComGarantiaCustoInformado =>
                    " · financiado com o próprio bem em garantia (alienação fiduciária, hipoteca): o valor é o custo de aquisição informado por você mais as parcelas pagas, e a dívida não vai à ficha Dívidas e Ônus Reais (Ajuda do IRPF 2026, pp. 196-197, 209 e 237)",
                BemComponenteRepository.RegraDoFinanciado.SemGarantia =>
                    " · financiado sem o próprio bem em garantia: o valor do bem, e o saldo devedor na ficha Dívidas e Ônus Reais; as parcelas pagas não somam ao valor (o caso análogo da Ajuda do IRPF 2026, p. 208)",
                _ => "",
            };
            // O bem que veio de outra pessoa não tem valor na coluna do ano anterior.
            if (veioDeOutro) custoAnterior = 0m;
            // An asset with no `grupo_codigo` leaves `meta` at its default, and `Notas` receives
            // it as it is.
            grupos.TryGetValue(b.Id, out var meta);
            // The outbound troca is tested first, so it takes precedence over an exit date within
            // the year.
            if (passouAOutro)
            {
                // Passou a outra pessoa por troca: a linha fica com valor zero em 31/12.
                var data = DataDoDominio.ParaTela(troca!.Data[..10]);
                // The value on 31/12 is zero because the asset left; the prior-year value stays so
                // both columns show the change.
                linhas.Add(new LinhaFicha(
                    $"{b.Descricao} — PASSOU A {NomeDa(troca.DonatarioPessoaId)} em {data}",
                    0m, FichaEspelho.Notas(meta, ano, CustoBemExplicado(b.Id, corte)), custoAnterior));
            }
            else if (dentroNoAno)
            {
                // Alienado ou doado no ano: a linha fica com valor zero em 31/12.
                var data = DataDoDominio.ParaTela(b.DataSaida![..10]);
                // Any situation other than "doado" is written as a sale; a null `ValorSaida` shows
                // as 0,00.
                var desfecho = b.Situacao == "doado"
                    ? $"DOADO em {data} (Doações Efetuadas)"
                    : $"VENDIDO em {data} por {b.ValorSaida.GetValueOrDefault().ToString("N2", Br)} (GCAP)";
                // As with the troca case, the line keeps the prior-year value and puts zero for
                // the year end.
                linhas.Add(new LinhaFicha(
                    $"{b.Descricao} — {desfecho}", 0m,
                    FichaEspelho.Notas(meta, ano, CustoBemExplicado(b.Id, corte)),
                    custoAnterior));
            }
            else
            {
                // O bem na carteira em 31/12, com a origem quando veio de outra pessoa.
                string origem = veioDeOutro
                    ? $" — recebido de {NomeDa(troca!.DoadorPessoaId)} em {DataDoDominio.ParaTela(troca.Data[..10])}"
                    : "";
                // Only this branch uses `semparcelas` as the year-end value and appends the
                // market, financing and `FinanciamentoNaLinhaDoBem` notes.
                linhas.Add(new LinhaFicha(
                    $"{b.Descricao}{origem}",
                    semparcelas,
                    FichaEspelho.Notas(meta, ano, CustoBemExplicado(b.Id, corte))
                    + deMercado + nota + FinanciamentoNaLinhaDoBem(b.Id, ano),
                    custoAnterior));
            }
        }

        // As quotas de empresa e os créditos do sócio contra ela.
        SocioEEmpresaNosBens(ano, linhas, movSocio);
        // Os empréstimos concedidos.
        EmprestimosConcedidosNosBens(ano, linhas);
        // Os investimentos e as contas.
        var (bensCod99, notaCod99) = BensDeInvestimentoEContas(ano, linhas);
        // Os bens lançados por código.
        var (bensCodigos, notaCodigos) = BensPorCodigoNosBens(ano, linhas);

        // The total note always starts with the two column dates. The incomplete warning appears
        // only when `incompletos` is above zero, followed by the notes from the code-based helpers
        // and the hidden-asset count.
        string total = string.Concat(
            $"Colunas: 31/12/{ano - 1} · 31/12/{ano}.",
            incompletos > 0
                ? $" {incompletos} bem(ns) SEM componente de custo lançado — eles NÃO entram no total, e o " +
                  "total abaixo está INCOMPLETO. Lance o custo de aquisição de cada um."
                : "",
            notaCod99,
            notaCodigos,
            ForaDoEscopo(ocultos, "bem", "bens"));
        // The count passed on adds the incomplete assets here to the counts returned by
        // `BensDeInvestimentoEContas` and `BensPorCodigoNosBens`.
        return new FichaEspelho("Bens e Direitos", "Ficha 3", linhas,
            incompletos + bensCod99 + bensCodigos, total);
    }

    /// <summary>
    /// Returns (group, code, description) with case-sensitive matching; "etf" yields the two-option
    /// code "06 ou 08", and any other class yields "?" placeholders.
    /// </summary>
    public static (string, string, string) CodigoDoAtivo(string classe) => classe switch
    {
        "acao" => ("03", "01", "Ações (inclusive as listadas em bolsa)"),
        "fii" => ("07", "03", "Fundos de Investimento Imobiliário (FII) - Lei 8.668/1993"),
        "bdr" => ("04", "04", "Ativos negociados em bolsa no Brasil (BDRs, opções e outros - exceto ações e fundos)"),
        "etf" => ("07", "06 ou 08", "ETF: 06 se «ETF - Entidade de investimento» (Lei 14.754/2023), 08 se «Fundo de Índice de Renda Fixa» (Lei 13.043/2014) — confira no informe do administrador"),
        _ => ("?", "?", "classe sem código na Ajuda do IRPF 2026 — escolha o código na declaração"),
    };

    /// <summary>
    /// Returns null for "cartao" and "investimento", so those types get no code. "dinheiro" splits
    /// on `moeda` not equal to "BRL", and every other type falls to the checking-account code.
    /// </summary>
    public static (string, string, string)? CodigoDaConta(string tipo, string moeda)
    {
        switch (tipo)
        {
            case "cartao":
            case "investimento":
                return null;
            case "poupanca":
                return ("04", "01", "Depósito em conta poupança");
            case "dinheiro":
                return moeda != "BRL"
                    ? ("06", "11", "Dinheiro em espécie – moeda estrangeira")
                    : ("06", "10", "Dinheiro em espécie – moeda nacional");
            default:
                return ("06", "01", "Depósito em conta-corrente ou conta pagamento");
        }
    }

    /// <summary>
    /// The symbol is trimmed and upper-cased, so " usdt " matches "USDT". The tuple is ordered
    /// (code, description, label), unlike the other helpers, and the label is null only for "BTC".
    /// </summary>
    public static (string, string, string?) CodigoDoCripto(string simbolo)
    {
        switch (simbolo.Trim().ToUpperInvariant())
        {
            case "BTC":
                return ("01", "Criptoativo Bitcoin (BTC)", null);
            case "BRZ":
            case "DAI":
            case "PAX":
            case "USDT":
            case "USDC":
            case "USDP":
            case "BUSD":
            case "TUSD":
            case "GUSD":
            case "PAXG":
                return ("03", "Criptoativos conhecidos como stablecoins", "Código Stablecoin");
            default:
                return ("02", "Outras criptomoedas (altcoins)", "Código Altcoin");
        }
    }

    // A PTAX de venda do dia ou, na falta dela, do dia útil mais próximo antes (até quatro dias).
    private (decimal Valor, string Data, string Fonte)? PtaxVendaAte(string moeda, string dataIso)
    {
        // A date that is not exactly "yyyy-MM-dd" returns null, which the caller treats the same
        // as a missing rate.
        if (!DateOnly.TryParseExact(dataIso, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var dia))
            return null;
        var cotacoes = new CotacaoLocalRepository(_conn);
        // `recuo` 0 to 4 tries five dates; for "2025-01-05" that is the 5th, then the 4th, 3rd,
        // 2nd and 1st.
        for (int recuo = 0; recuo <= 4; recuo++)
        {
            var data = dia.AddDays(-recuo).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var cotacao = cotacoes.Oficial(moeda, data);
            // Returns the date whose rate was found, which may be earlier than the one asked for;
            // a "manual" source is shown as entered by the user.
            if (cotacao != null)
                return (cotacao.Valor, data, cotacao.Fonte == "manual" ? "informada por você" : cotacao.Fonte);
        }
        // No rate in any of the five days.
        return null;
    }

    // O custo em reais do saldo em moeda estrangeira, pelo custo médio ponderado das
    // entradas convertidas pela PTAX; a entrada da declaração importada entra pelo
    // valor declarado. Nulo quando falta a cotação de alguma entrada.
    internal (decimal, bool)? CustoPonderadoNaMoeda(long contaId, string moeda, string ateIso)
    {
        (long Id, decimal Custo)? declarado = null;
        // Any `SqliteException` from these two queries leaves `declarado` null, and the average is
        // computed from rates alone.
        try
        {
            // The declared value is parsed with the invariant culture; without a declared year or
            // a parsable value, no anchor is set.
            var (anoDeclarado, situacao) = _conn.QueryFirstOrDefault<(long?, string?)>(
                "SELECT ano_declarado, situacao_declarada FROM conta WHERE id=@contaId", new { contaId });
            if (anoDeclarado is long anoDaDeclaracao
                && decimal.TryParse(situacao, NumberStyles.Number, CultureInfo.InvariantCulture, out var valorDeclarado))
            {
                // The anchor entry is the lowest-id entry of this account dated 31/12 of the
                // declared year whose origin is a "dirpf" import.
                var lancamentoId = _conn.ExecuteScalar<long?>(
                    "SELECT id FROM lancamento WHERE conta_id=@contaId AND data=@d AND origem_id IN (SELECT id FROM origem_import WHERE tipo='dirpf') ORDER BY id LIMIT 1",
                    new { contaId, d = $"{anoDaDeclaracao:D4}-12-31" });
                if (lancamentoId is long id)
                    declarado = (id, valorDeclarado);
            }
        }
        catch (SqliteException)
        {
        }

        // `saldo` is in the foreign currency and `custo` is in reais; their ratio is the running
        // average cost.
        decimal saldo = 0m, custo = 0m;
        bool usouDeclarado = false;
        // Ordering by date, then id, fixes the sequence that the averaging depends on.
        foreach (var (id, data, valorTexto) in _conn.Query<(long, string, string)>(
                     "SELECT id, data, valor FROM lancamento WHERE conta_id=@contaId AND data <= @ateIso ORDER BY data, id",
                     new { contaId, ateIso }))
        {
            // Entries with an invalid date, an unparsable value or a zero value are skipped
            // without affecting the balance.
            if (!DataCalendario.EhValida(data)
                || !decimal.TryParse(valorTexto, NumberStyles.Number, CultureInfo.InvariantCulture, out var valor)
                || valor == 0m)
                continue;
            if (valor > 0m)
            {
                // The anchor inflow adds its declared reais cost instead of a rate conversion.
                if (declarado is { } ancora && ancora.Id == id)
                {
                    custo += ancora.Custo;
                    usouDeclarado = true;
                }
                else
                {
                    var ptax = PtaxVendaAte(moeda, data);
                    // One inflow without a rate makes the whole result null.
                    if (ptax is null) return null;
                    custo += valor * ptax.Value.Valor;
                }
                saldo += valor;
            }
            else if (saldo > 0m)
            {
                // An outflow removes cost in proportion to the balance. With `saldo` 100 and
                // `custo` 500, an outflow of -40 removes 500/100×40 = 200, leaving `custo` 300 and
                // `saldo` 60. An outflow larger than the balance is capped at it.
                var saida = Math.Min(-valor, saldo);
                custo -= custo / saldo * saida;
                saldo -= saida;
            }
            else
            {
                // With no positive balance, an outflow only drives `saldo` negative and leaves
                // `custo` unchanged.
                saldo += valor;
            }
        }
        // Returns zero when the balance is not positive, otherwise the cost rounded to cents with
        // halves away from zero, plus whether the declared anchor was used.
        return (saldo <= 0m ? 0m : Math.Round(custo, 2, MidpointRounding.AwayFromZero), usouDeclarado);
    }

    /// <summary>
    /// Groups in-scope movements by (partner, company) and may add a quotas line and a credit line
    /// for each pair.
    /// </summary>
    private void SocioEEmpresaNosBens(int ano, List<LinhaFicha> linhas,
        IReadOnlyList<EntreEmpresaESocioService.MovimentoDoSocio> mov)
    {
        var corteAnterior = $"{ano - 1:D4}-12-31";
        // Pairs (person, company) that already have an asset with `EmpresaId`; for these, the
        // quotas come from the asset loop above.
        var quotasComBem = new BemRepository(_conn).Listar()
            .Where(b => b.EmpresaId != null)
            .Select(b => (b.PessoaId, b.EmpresaId!.Value))
            .ToList();
        // Pairs returned here get no credit line in this method.
        var comEmprestimoNaFicha = new EntreEmpresaESocioService(_conn).ParesComEmprestimoNaFicha();
        foreach (var g in mov
                     .Where(m => _escopo.Inclui(m.Socio))
                     .GroupBy(m => (m.Socio, m.Empresa)))
        {
            // The prior-year subset is filtered by ordinal ISO-date comparison; the full group
            // already runs to the year's cut-off.
            var ateAnterior = g.Where(m => string.CompareOrdinal(m.Data, corteAnterior) <= 0).ToList();
            var empresa = NomeDa(g.Key.Item2);
            // The person is labelled as a named dependent when `EhDependente` returns true, and as
            // the titular otherwise.
            var titular = _escopo.EhDependente(g.Key.Item1)
                ? "Bem pertencente a: dependente " + NomeDa(g.Key.Item1)
                : "Bem pertencente a: titular";

            // As quotas que já têm um bem próprio entram por ele.
            if (!quotasComBem.Any(q => q.Item1 == g.Key.Item1 && q.Item2 == g.Key.Item2))
            {
                // Quotas are computed over all movements and over the prior-year subset; a line is
                // added when either is nonzero.
                var quotas = EntreEmpresaESocioService.NasQuotas(g);
                var quotasAnterior = EntreEmpresaESocioService.NasQuotas(ateAnterior);
                if (quotas != 0m || quotasAnterior != 0m)
                    linhas.Add(new LinhaFicha(
                        "Quotas de " + empresa, quotas,
                        "Grupo 03 · Código 02 · Quotas ou quinhões de capital · " + titular +
                        " · os aportes menos as devoluções de capital registrados nos lançamentos; o valor de antes do primeiro aporte registrado entra pelo bem (Investimentos › Bens, participação societária) · " +
                        CnpjDaEmpresa(g.Key.Item2),
                        quotasAnterior));
            }

            // The credit follows the same two-period rule as the quotas.
            var credito = EntreEmpresaESocioService.Credito(g);
            var creditoAnterior = EntreEmpresaESocioService.Credito(ateAnterior);
            // The credit line is added only when one of the two values is nonzero and the pair is
            // not in the loan set.
            if ((credito != 0m || creditoAnterior != 0m) && !comEmprestimoNaFicha.Contains(g.Key))
                linhas.Add(new LinhaFicha(
                    "Crédito contra " + empresa + " (empréstimo do sócio)", credito,
                    DetalheDoCreditoDoSocio(g.Key.Item2, titular, credito),
                    creditoAnterior));
        }
    }

    /// <summary>
    /// Keeps only digits. Exactly 14 are formatted as XX.XXX.XXX/XXXX-XX; a null or
    /// different-length value gives the "não cadastrado" text.
    /// </summary>
    private string CnpjDaEmpresa(long empresaId)
    {
        var cnpj = new string((_conn.ExecuteScalar<string?>(
            "SELECT cnpj FROM pessoa WHERE id=@empresaId", new { empresaId }) ?? "").Where(char.IsDigit).ToArray());
        if (cnpj.Length != 14)
            return "CNPJ: não cadastrado (informe o CNPJ da empresa em Cadastros › Pessoas e dependentes)";
        return $"CNPJ: {cnpj[..2]}.{cnpj[2..5]}.{cnpj[5..8]}/{cnpj[8..12]}-{cnpj[12..]}";
    }

    /// <summary>
    /// Eleven digits are formatted as a CPF and fourteen as a CNPJ; any other length, including
    /// null input, returns null.
    /// </summary>
    private static string? DocumentoDoDevedor(string? digitos)
    {
        var doc = new string((digitos ?? "").Where(char.IsDigit).ToArray());
        return doc.Length switch
        {
            11 => $"CPF do devedor: {doc[..3]}.{doc[3..6]}.{doc[6..9]}-{doc[9..]}",
            14 => $"CNPJ do devedor: {doc[..2]}.{doc[2..5]}.{doc[5..8]}/{doc[8..12]}-{doc[12..]}",
            _ => null,
        };
    }

    /// <summary>
    /// The 5000 threshold is inclusive: 5000.00 gives "declara-se" and 4999.99 gives "dispensado".
    /// The CNPJ is formatted inline the same way as in `CnpjDaEmpresa`.
    /// </summary>
    private string DetalheDoCreditoDoSocio(long empresaId, string titular, decimal valorEm3112)
    {
        var digitos = new string((_conn.ExecuteScalar<string?>(
            "SELECT cnpj FROM pessoa WHERE id=@empresaId", new { empresaId }) ?? "").Where(char.IsDigit).ToArray());
        var cnpj = digitos.Length == 14
            ? $"CNPJ: {digitos[..2]}.{digitos[2..5]}.{digitos[5..8]}/{digitos[8..12]}-{digitos[12..]}"
            : "CNPJ: não cadastrado (informe o CNPJ da empresa em Cadastros › Pessoas e dependentes)";
        var obrigacao = valorEm3112 >= 5000m
            ? "declara-se: o direito em 31/12 é igual ou superior a R$ 5.000,00 (Ajuda do IRPF 2026, p. 190–191; o CNPJ do devedor, p. 188)"
            : "dispensado de declarar: o direito em 31/12 é menor que R$ 5.000,00 (Ajuda do IRPF 2026, p. 190–191: declara-se «se o valor do direito for igual ou superior a R$ 5.000,00»); a linha fica para você decidir";
        return $"Grupo 05 · Código 01 · Empréstimos concedidos · {titular} · devedor: {NomeDa(empresaId)}, a empresa · o emprestado à empresa menos o devolvido por "
            + $"ela, registrados nos lançamentos · {obrigacao} · Localização: 105 – Brasil · {cnpj}";
    }
}
