using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Import;
using BRABELIX.Motores;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;
using Velopack;

namespace BRABELIX.App.Services;

public sealed partial class EspelhoDirpfService
{
    /// <summary>
    /// A ficha «Dívidas e Ônus Reais»: o saldo devedor de CADA financiamento em 31/12 do ano-base E
    /// em 31/12 do ano anterior, derivado do que estava PAGO até cada uma das duas datas. Ficam fora
    /// os contratos de outra pessoa, os com garantia do próprio bem (vão na linha do bem, em Bens e
    /// Direitos), os sem taxa legível e a dívida de até R$ 5.000,00 nas duas datas. O tipo de credor
    /// vem do cadastro do financiamento (`contrato_financiamento.tipo_credor`); sem ele, a linha pede
    /// que o código seja escolhido na Declaração de Ajuste Anual (DAA). Entram também os adiantamentos
    /// recebidos de empresa e o saldo negativo de conta corrente ou de poupança em reais.
    /// </summary>
    private FichaEspelho DividasEOnusReais(int ano)
    {
        var corte = $"{ano}-12-31";
        var corteAnterior = $"{ano - 1}-12-31";
        var original = new ContratoFinanciamentoRepository(_conn).Todos();
        var financiamentos = new BRABELIX.Data.Services.FinanciamentoService(_conn);
        var contratos = new ParcelaRepository(_conn);
        var linhas = new List<LinhaFicha>();
        int foraDaGarantia = 0, abaixoDoTeto = 0, semTaxa = 0;
        int porSaldoInformado = 0;
        int fora = 0;
        var garantiasForaDaFicha = new List<string>();
        foreach (var c in original.OrderBy(c => c.Id))
        {
            if (!_escopo.Inclui(c.PessoaId))
            {
                fora++;
                continue;
            }
            if (c.GarantiaProprioBem)
            {
                foraDaGarantia++;
                garantiasForaDaFicha.Add("«" + c.Descricao + "»");
                continue;
            }
            bool informado = false;
            decimal saldo, saldoAnterior;
            try
            {
                var dosContratos = contratos.DoContrato(c.Id);
                informado = FinanciamentoService.SaldoInformadoEhAbertura(c, dosContratos);
                saldo = SaldoDevedorEm(c, dosContratos, corte);
                saldoAnterior = SaldoDevedorEm(c, dosContratos, corteAnterior);
            }
            catch (InvalidOperationException)
            {
                semTaxa++;
                continue;
            }
            // A debt is dropped only when both dates are at or below R$ 5.000,00; a loan of 4.000
            // at the base year and 6.000 the year before still gets a line, with both columns.
            if (saldo <= 5000m && saldoAnterior <= 5000m) { abaixoDoTeto++; continue; }
            string obs = c.TipoCredor switch
            {
                { } tc => "tipo de credor: " + TipoDeCredor.Rotulo(tc)
                          + " — informe o código correspondente na Declaração de Ajuste Anual (DAA)",
                null => "código da ficha (tipo de credor) não informado no cadastro: escolha o código na "
                        + "Declaração de Ajuste Anual (DAA) e informe-o em Investimentos › Financiamento",
            };
            // Quitada no ano-base: o saldo anterior segue na linha.
            if (saldo == 0m && saldoAnterior > 0m)
                obs = $"quitada em {ano} · {obs}";
            if (c.BemId != null)
                obs += " · financiamento de um bem: se o próprio bem é a garantia do pagamento "
                       + "(alienação fiduciária, hipoteca), a Ajuda IRPF manda não incluí-lo nesta ficha "
                       + "— marque «Garantia do próprio bem» em Investimentos › Bens e ele vai para a "
                       + "linha do bem";
            // When the institution-reported balance still applies at the cutoff, the note says the
            // figure starts from that balance minus later payments; informado picks the wording
            // for an opening balance versus one accepted from the institution.
            if (FinanciamentoService.SaldoInformadoVale(c, corte))
            {
                porSaldoInformado++;
                obs = (informado
                    ? "saldo de " + DataDoDominio.ParaTela(c.SaldoInformadoEm![..10])
                    : "saldo informado pela instituição em " + DataDoDominio.ParaTela(c.SaldoInformadoEm![..10]))
                    + ", menos o que foi pago depois · " + obs;
            }
            if (_escopo.EhDependente(c.PessoaId))
                obs += " · dívida de: dependente " + NomeDa(c.PessoaId);
            linhas.Add(new LinhaFicha(c.Descricao, saldo, obs, saldoAnterior));
        }
        // A dívida COM PESSOA JURÍDICA: os adiantamentos recebidos da empresa, por par sócio e empresa.
        var movimentosRepo = new BRABELIX.Data.Services.EntreEmpresaESocioService(_conn);
        var movimentosPorSocio = movimentosRepo.MovimentosAte(corte);
        foreach (var item in movimentosPorSocio
                     .Where(x => x.Codigo is not (BRABELIX.Data.Services.EntreEmpresaESocioService.Aporte or BRABELIX.Data.Services.EntreEmpresaESocioService.DevolucaoDeCapital))
                     .GroupBy(x => (socio: x.Socio, emprestador: x.Empresa)))
        {
            // O saldo em 31/12 do ano-base e o do ano anterior saem dos mesmos movimentos.
            var saldo = BRABELIX.Data.Services.EntreEmpresaESocioService.Adiantamentos(item);
            // The previous-year balance reuses the same grouped movements, keeping only those
            // dated up to the prior 31/12, so both columns come from one query instead of two.
            var saldoAnterior = BRABELIX.Data.Services.EntreEmpresaESocioService.Adiantamentos(
                item.Where(x => x.Data.CompareTo(corteAnterior) <= 0));
            // Dívida de até R$ 5.000,00 nas duas datas fica fora.
            if (saldo <= 5000m && saldoAnterior <= 5000m) { abaixoDoTeto++; continue; }
            linhas.Add(new LinhaFicha("Adiantamento recebido de " + NomeDa(item.Key.emprestador), saldo,
                "dívida com pessoa jurídica: os adiantamentos recebidos da empresa, registrados nos lançamentos "
                + "(se você já devolveu parte, ajuste o saldo na declaração)", saldoAnterior));
        }
        // O SALDO NEGATIVO em 31/12 de conta corrente ou de poupança em reais é dívida com a instituição
        // da conta. Negativo só no ano anterior: a linha mostra que a dívida foi paga no ano.
        var saldoPorConta = new BRABELIX.Data.Services.ExtratoService(_conn).SaldosPorConta(corteAnterior)
            .ToDictionary(x => x.Conta.Id, x => x.Saldo);
        foreach (var por in new BRABELIX.Data.Services.ExtratoService(_conn).SaldosPorConta(corte)
                     .OrderBy(x => x.Conta.Nome, StringComparer.Ordinal))
        {
            var c = por.Conta;
            // Only real-denominated current and savings accounts count; other types and currencies
            // never become debt lines here.
            if (c.Tipo is not ("corrente" or "poupanca") || c.Moeda != "BRL") continue;
            if (!_escopo.Inclui(DonoDaConta(c.Id))) continue;
            // An account missing from the prior-year map is treated as having a zero balance
            // there.
            var saldoAnterior = saldoPorConta.GetValueOrDefault(c.Id);
            // An account positive on both dates owes nothing; one negative only on the earlier
            // date still gets a line so the return shows the debt was paid in the year.
            if (por.Saldo >= 0 && saldoAnterior >= 0) continue;
            // The debt is the negated balance floored at zero; a balance of −7.200,50 becomes
            // 7.200,50 and a positive balance becomes 0.
            var valor = Math.Max(0m, -por.Saldo);
            var valorAnterior = Math.Max(0m, -saldoAnterior);
            if (valor <= 5000m && valorAnterior <= 5000m) { abaixoDoTeto++; continue; }
            // The short institution name is preferred; when the account has no institution id, or
            // the lookup finds no row, the account's own institution text is used, then a generic
            // label.
            string? nomeCurto = c.InstituicaoId is { } iidc
                ? Dapper.SqlMapper.QueryFirstOrDefault<string>(_conn,
                    "SELECT nome_curto FROM instituicao WHERE id=@iidc", new { iidc })
                : null;
            var tipoConta = c.Tipo == "poupanca" ? "poupança" : "conta corrente";
            var credor = nomeCurto ?? c.Instituicao ?? "a instituição";
            var momento = por.Saldo < 0 && saldoAnterior < 0
                ? $"ficou negativo em 31/12/{ano - 1} e em 31/12/{ano}"
                : por.Saldo < 0
                    ? $"ficou negativo em 31/12/{ano}"
                    : $"estava negativo em 31/12/{ano - 1} e voltou ao positivo em 31/12/{ano} (a dívida foi paga no ano)";
            linhas.Add(new LinhaFicha(
                "Saldo devedor em conta — " + c.Nome, Math.Round(valor, 2, MidpointRounding.AwayFromZero),
                $"o saldo da {tipoConta} {momento}"
                + $": é dívida com {credor} "
                + "(o cheque especial, o saldo devedor) · código da ficha (tipo de credor) não informado "
                + "no BRABELIX: escolha o código na Declaração de Ajuste Anual (DAA) · só fica fora a dívida "
                + "de até R$ 5.000,00 em 31/12 (Ajuda do IRPF 2026, p. 237)",
                Math.Round(valorAnterior, 2, MidpointRounding.AwayFromZero)));
        }
        var ficha = new FichaEspelho("Dívidas e Ônus Reais", "Ficha Dívidas e Ônus Reais", linhas);
        var ressalva = new List<string>
        {
            $"Colunas: saldo devedor em 31/12/{ano - 1} · 31/12/{ano} (derivado do que estava pago "
            + "até cada data). Dívida com saldo igual ou inferior a R$ 5.000,00 em 31/12 não se informa (Ajuda IRPF).",
        };
        if (foraDaGarantia > 0)
            ressalva.Add($"{Plural.De(foraDaGarantia, "financiamento", "financiamentos")} com garantia do próprio bem ficam FORA desta ficha — "
                + $"vão na linha do bem, em Bens e Direitos: {string.Join(", ", garantiasForaDaFicha)}.");
        if (abaixoDoTeto > 0)
            ressalva.Add($"{Plural.De(abaixoDoTeto, "dívida", "dívidas")} abaixo do teto de R$ 5.000,00 nas duas datas ficaram fora.");
        if (semTaxa > 0)
            ressalva.Add($"{Plural.De(semTaxa, "contrato", "contratos")} sem taxa legível ficaram FORA — sem taxa o saldo devedor não "
                + "é derivável.");
        if (porSaldoInformado > 0)
            ressalva.Add($"{Plural.De(porSaldoInformado, "dívida", "dívidas")} usam o saldo informado pela instituição (aceito por você "
                + "em Open Finance), e não o calculado pelas parcelas — confira com o informe do credor.");
        if (fora > 0)
            ressalva.Add(ForaDoEscopo(fora, "dívida", "dívidas").Trim());
        // The caveats are joined with single spaces into one paragraph on a copy of the section,
        // leaving the built lines untouched.
        return ficha with { Ressalva = string.Join(" ", ressalva) };
    }

    /// <summary>
    /// O SALDO DEVEDOR DE UM CONTRATO numa data: só as parcelas pagas até o corte entram, e o saldo
    /// é 0 se o contrato só começou depois dele.
    /// </summary>
    static decimal SaldoDoContratoEm(BRABELIX.Data.Services.FinanciamentoService financiamento,
        BRABELIX.Data.Domain.ContratoFinanciamento c, IReadOnlyList<BRABELIX.Data.Domain.Parcela> parcelas, string corte)
    {
        // A contract that starts after the cutoff owed nothing yet, so its balance is 0 before any
        // installment is looked at.
        if (string.CompareOrdinal(c.DataInicio, corte) > 0) return 0m;
        // An installment counts only if paid and its payment date, or its due date when none was
        // recorded, is on or before the cutoff; ISO yyyy-MM-dd strings make the ordinal comparison
        // a date comparison.
        var pagas = parcelas.Where(p => p.Pago && !(string.CompareOrdinal(p.DataPagamento ?? p.Vencimento, corte) > 0)).ToList();
        return financiamento.SaldoDevedorRestante(c, pagas, corte);
    }

    /// <summary>
    /// O TRECHO DO FINANCIAMENTO NA LINHA DO BEM em Bens e Direitos: para cada contrato ligado ao bem,
    /// o saldo devedor em 31/12 do ano-base e o desfecho da dívida na ficha Dívidas e Ônus Reais (de
    /// outra pessoa, garantia do próprio bem, abaixo do teto ou na ficha). Contrato sem saldo nas duas
    /// datas fica de fora; contrato sem taxa legível é citado como não derivável.
    /// </summary>
    string FinanciamentoNaLinhaDoBem(long bemId, int ano)
    {
        var corte = $"{ano}-12-31";
        var corteAnterior = $"{ano - 1}-12-31";
        var ligados = new ContratoFinanciamentoRepository(_conn).Todos()
            .Where(c => c.BemId == bemId)
            .OrderBy(c => c.Id)
            .ToList();
        if (ligados.Count == 0) return "";
        var contratos = new ParcelaRepository(_conn);
        var financiamento = new BRABELIX.Data.Services.FinanciamentoService(_conn);
        var pedacos = new List<string>();
        foreach (var c in ligados)
        {
            decimal saldo, saldoAnterior;
            try
            {
                var dosContratos = contratos.DoContrato(c.Id);
                saldo = SaldoDoContratoEm(financiamento, c, dosContratos, corte);
                saldoAnterior = SaldoDoContratoEm(financiamento, c, dosContratos, corteAnterior);
            }
            catch (InvalidOperationException)
            {
                pedacos.Add($"financiado por «{c.Descricao}»: o saldo devedor não é derivável "
                    + "(o contrato não tem taxa legível)");
                continue;
            }
            // A contract with nothing owed on either date adds no text to the asset line.
            if (saldo == 0m && saldoAnterior == 0m) continue;
            // O desfecho que a ficha Dívidas e Ônus Reais decide para o contrato.
            string desfecho;
            // The order of these tests mirrors the debt section: another person's contract, then
            // own-asset guarantee, then the R$ 5.000,00 threshold on both dates.
            if (!_escopo.Inclui(c.PessoaId)) desfecho = "a dívida é de outra pessoa e vai na declaração dela";
            else if (c.GarantiaProprioBem) desfecho = "com a garantia do próprio bem, a dívida fica fora da ficha Dívidas e Ônus Reais";
            else if (saldo <= 5000m && saldoAnterior <= 5000m)
                desfecho = "abaixo de R$ 5.000,00 nas duas datas, a dívida fica fora da ficha Dívidas e Ônus Reais";
            else desfecho = "a dívida está na ficha Dívidas e Ônus Reais";
            pedacos.Add($"financiado por «{c.Descricao}»: saldo devedor em "
                + $"31/12/{ano} de {saldo.ToString("N2", Br)} — {desfecho}");
        }
        // Each piece is prefixed with a separator so the result can be appended straight to the
        // asset's existing text; with no linked contracts the empty string adds nothing.
        return string.Concat(pedacos.Select(p => " · " + p));
    }

    /// <summary>
    /// A FICHA «Doações Efetuadas»: os bens doados no ano (as trocas ficam fora), com o donatário e as
    /// condições da doação, e as doações em dinheiro lançadas na categoria «doações», somadas por
    /// beneficiário.
    /// </summary>
    private FichaEspelho DoacoesEfetuadas(int ano)
    {
        var linhas = new List<LinhaFicha>();
        try
        {
            var repo = new DoacaoRepository(_conn);
            // Swaps are not donations, and only entries tied to an asset are listed here; cash
            // donations come from the ledger below.
            foreach (var doacao in repo.DoAno(ano).Where(x => x.BemId is not null && x.TipoDestino != "troca"))
            {
                var bem = _bens.Listar().FirstOrDefault(b => b.Id == doacao.BemId);
                // An unknown asset is still listed by its id, so only a known asset owned by
                // someone outside the scope is skipped.
                if (bem is not null && !_escopo.Inclui(bem.PessoaId)) continue; // o bem é de outro membro
                string rotuloDestino = doacao.TipoDestino == "dependente"
                    ? "dependente: " + (_conn.QuerySingleOrDefault<string>(
                        "SELECT nome FROM pessoa WHERE id=@id",
                        new { id = doacao.DonatarioPessoaId }) ?? "?")
                      + " (dentro da declaração — o bem NÃO sai)"
                    : "fora da declaração";
                var detalhe = (doacao.AValorDeMercado ? " · A VALOR DE MERCADO (ganho no GCAP)" : "")
                              + (doacao.Usufruto is not null ? " · usufruto reservado" : "")
                              + (doacao.AdiantamentoLegitima ? " · adiantamento de legítima" : "");
                linhas.Add(new LinhaFicha(
                    (bem?.Descricao ?? "bem #" + doacao.BemId) + " → " + rotuloDestino + detalhe,
                    // O donatário declara pelo MESMO valor.
                    doacao.Valor));
            }
            // As doações em dinheiro lançadas na categoria «doações», somadas por beneficiário.
            foreach (var doacao in _conn.Query<(string? Nome, string Valor, long? ContaId)>(
                         "SELECT COALESCE(bf.nome,'(sem beneficiário identificado)'), l.valor, l.conta_id "
                         + "FROM lancamento_por_parte l JOIN categoria k ON k.id=l.categoria_id "
                         + "LEFT JOIN beneficiario bf ON bf.id=l.beneficiario_id "
                         + "WHERE k.nome='doações' AND substr(l.data,1,4)=@anoTexto",
                         new { anoTexto = ano.ToString("D4") })
                         .Where(x => _escopo.Inclui(DonoDaConta(x.ContaId)))
                         .ToList()
                         .GroupBy(x => x.Nome ?? "(sem beneficiário identificado)")
                         .OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                // Amounts are stored as invariant-culture text and summed as absolute values, so
                // an outflow of −150 and an entry of 150 both add 150 to the beneficiary's total.
                var valor = doacao.Sum(x => Math.Abs(decimal.Parse(x.Valor,
                    System.Globalization.CultureInfo.InvariantCulture)));
                linhas.Add(new LinhaFicha("Doação em dinheiro → " + doacao.Key,
                    valor));
            }
        }
        catch { }
        return new FichaEspelho("Doações Efetuadas", "Ficha Doações", linhas, 0,
            "O donatário declara pelo MESMO valor — o custo viaja com o bem. Doação a valor "
                + "de mercado é escolha do contribuinte e gera ganho: apure no GCAP. Sucessão (herança/inventário/"
                + "causa mortis) está FORA desta versão do produto. Doações a fundos incentivados têm limite em "
                + "PERCENTUAL DO IMPOSTO DEVIDO — confira no programa da declaração.");
    }

    /// <summary>
    /// A ficha «Rendimentos Tributáveis Recebidos de Pessoa Física e do Exterior», mês a mês a partir
    /// das apurações do carnê-leão escolhidas para a declaração: o bruto, as exclusões do art. 42, o
    /// imposto apurado e o DARF 0190 pago no mês. Mês com recebimento de carnê-leão sem apuração
    /// gravada deixa a ficha INCOMPLETA.
    /// </summary>
    private FichaEspelho RendimentosTributaveisPf(int ano, long? declaracaoId)
    {
        var marca = CultureInfo.GetCultureInfo("pt-BR");
        try
        {
            var apuracoes = EscolherApuracoes(ano, "carne", declaracaoId).Item1
                .OrderBy(a => a.CompetenciaMes ?? 0).ToList();
            var linhas = new List<LinhaFicha>();
            // Several paid DARFs in the same month are summed, and only those of people in scope
            // are kept; the key is the two-digit month string also used for lookups below.
            var darfPago = AjusteAnualService.DarfsDoCarnePagos(_conn, ano.ToString("D4"))
                .Where(x => _escopo.Inclui(x.Pessoa))
                // por mês: a soma dos DARFs pagos
                .GroupBy(x => x.Mes, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.Valor), StringComparer.Ordinal);
            // Months are formatted as two digits so they match the substr(data,6,2) text taken
            // from ledger dates, e.g. 3 becomes "03".
            var gravados = apuracoes.Select(a => (a.CompetenciaMes ?? 0).ToString("D2")).ToHashSet();
            foreach (var a in apuracoes)
            {
                var renda = LerDoJson(a.ComputadoJson, "renda_bruta") ?? 0m;
                var deducoes = LerDoJson(a.ComputadoJson, "deducoes") ?? 0m;
                var imposto = LerDoJson(a.ComputadoJson, "imposto") ?? 0m;
                // A month with no income and no tax adds no line, but still counts as recorded, so
                // it is never reported as missing an assessment.
                if (renda == 0m && imposto == 0m) continue; // mês sem rendimento e sem imposto: fora da ficha.
                linhas.Add(new LinhaFicha($"{a.CompetenciaMes:D2}/{ano}", renda,
                    $"rendimento recebido de pessoa física ou do exterior · "
                    + $"exclusões do art. 42 {deducoes.ToString("N2", marca)} · carnê-leão apurado {imposto.ToString("N2", marca)} · "
                    + (darfPago.TryGetValue((a.CompetenciaMes ?? 0).ToString("D2"), out var dp)
                        ? "DARF 0190 pago " + dp.ToString("N2", marca) : "DARF 0190 ainda não pago")));
            }
            // Meses com recebimento de carnê-leão no livro sem apuração gravada: a ficha fica INCOMPLETA.
            var semApuracao = _conn.Query<(string? Data, long? ContaId)>(
                "SELECT l.data, l.conta_id FROM lancamento l JOIN categoria c ON c.id=l.categoria_id "
                + "WHERE c.tratamento='carne_leao' AND CAST(l.valor AS REAL) > 0 AND substr(l.data,1,4)=@a",
                new { a = ano.ToString("D4") })
                .Where(x => x.Data!.Length >= 7 && _escopo.Inclui(DonoDaConta(x.ContaId)))
                .Select(x => x.Data!.Substring(5, 2))
                .Where(m => !gravados.Contains(m))
                .Distinct(StringComparer.Ordinal).OrderBy(m => m, StringComparer.Ordinal)
                .ToList();
            // No caveat at all when there are no lines and no missing months; otherwise the
            // general note comes first and the missing-month warning is appended.
            string? ressalva = linhas.Count == 0 && semApuracao.Count == 0 ? null
                : "Mês a mês: o rendimento é o que o carnê-leão apurou e gravou; o programa da Receita "
                  + "pede também o livro-caixa e as deduções do mês, se houver.";
            if (semApuracao.Count > 0)
                ressalva = (ressalva is null ? "" : ressalva + " ")
                    + $"{Plural.De(semApuracao.Count, "mês", "meses")} com recebimento "
                    + $"de carnê-leão SEM apuração gravada ({string.Join(", ", semApuracao)}) "
                    + "— apure e grave em IRPF › Carnê-leão; até lá esta ficha está INCOMPLETA.";
            return new FichaEspelho("Rendimentos Tributáveis Recebidos de Pessoa Física e do Exterior",
                "Ficha Rend. PF/Exterior", linhas, semApuracao.Count, ressalva);
        }
        catch (SqliteException)
        {
            // A database error yields the section with no lines and no caveat, instead of failing
            // the whole return.
            return new FichaEspelho("Rendimentos Tributáveis Recebidos de Pessoa Física e do Exterior",
                "Ficha Rend. PF/Exterior", Array.Empty<LinhaFicha>());
        }
    }
}
