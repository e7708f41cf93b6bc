using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// Traz para o BRABELIX a <b>carteira</b> lida pelo Open Finance. Adota as aplicações e os
/// contratos já cadastrados e atualiza as posições informadas. Importa as movimentações que
/// o cliente marcar: como <b>operação</b> na renda variável e como <b>aporte/resgate</b> da
/// aplicação na renda fixa.
/// </summary>
public sealed partial class CarteiraDoOpenFinance
{
    /// <summary>
    /// Procura, entre as aplicações já vinculadas, uma que case com este investimento. O
    /// critério é o nome da instituição, o vencimento e o valor original, quando informado.
    /// A aplicação tem de ser da mesma conexão e do mesmo titular, quando dados, e então é
    /// adotada. <c>null</c> quando o investimento já está vinculado ou nenhuma casa.
    /// </summary>
    public long? AdotarPorAssinatura(JsonElement inv, ISet<string> idsAtuais,
        ISet<long>? jaAdotadas = null, string? conector = null, long? pessoa = null)
    {
        var idExterno = S(inv, "id") ?? "";
        // An investment that already has an 'of-inv' link is left alone here, even if the linked
        // application was removed. Only links that don't exist yet are created.
        if (idExterno.Length > 0 && _vinculos.Obter($"of-inv:{idExterno}") is not null) return null;

        // The query compares a.nome with the masked institution name, so a stored name matches
        // only if it went through the same masking.
        var sacado = TextoSemDocumento.Mascarar(NomeDaInstituicao(inv));
        var venc = Dia(S(inv, "dueDate"));
        var original = N(inv, "amountOriginal");
        foreach (var c in _conn.Query<(long Id, string? Venc, string? Original)>(
                     """
                     SELECT a.id AS Id, a.data_vencimento AS Venc, a.valor_original AS Original
                       FROM aplicacao_financeira a LEFT JOIN conta ct ON ct.id = a.conta_id
                      WHERE a.ativa=1 AND a.nome=@nome
                        AND EXISTS (SELECT 1 FROM of_vinculo v
                                     WHERE v.tipo='aplicacao' AND v.alvo_id=a.id)
                        AND (@conector IS NULL OR EXISTS (SELECT 1 FROM origem_import o
                             WHERE o.id = a.origem_id AND o.layout LIKE @layout))
                        AND (@pessoa IS NULL OR ct.pessoa_id = @pessoa)
                      ORDER BY a.id
                     """,
                     new { nome = sacado, conector, layout = "of:" + conector + "|%", pessoa }))
        {
            // Skips applications already adopted earlier in this run. Two identical investments in
            // one reading then get different applications instead of sharing the first.
            if (jaAdotadas is not null && jaAdotadas.Contains(c.Id)) continue;
            // Compares the due dates as day strings. When both sides lack a due date, they count
            // as equal.
            if (c.Venc != venc) continue;
            // O valor principal, quando os dois lados o têm, precisa bater.
            if (original is { } o && c.Original is not null
                && decimal.Parse(c.Original, CultureInfo.InvariantCulture) != o) continue;
            // A aplicação pode já estar ligada a outro investimento presente nesta leitura.
            // Nesse caso ela não é adotada de novo, porque duas aplicações iguais no mesmo
            // banco são o normal.
            if (!_conn.Query<string>(
                        "SELECT id_externo FROM of_vinculo WHERE tipo='aplicacao' AND alvo_id=@a", new { a = c.Id })
                    .Any(x => x.StartsWith("of-inv:", StringComparison.Ordinal)
                              && idsAtuais.Contains(x["of-inv:".Length..])))
            {
                // The link is written before returning. A later call for the same investment then
                // stops at the check on the first line.
                _vinculos.Definir($"of-inv:{idExterno}", "aplicacao", c.Id);
                jaAdotadas?.Add(c.Id);
                return c.Id;
            }
        }
        return null;
    }

    /// <summary>Tira o vínculo 'of-inv' das aplicações que pertencem a outra conexão ou a
    /// outro titular. Isso acontece antes que a importação siga, porque
    /// <see cref="AdotarPorAssinatura"/> pula o que já está vinculado. Devolve quantos
    /// vínculos tirou.</summary>
    public int DesfazerAdocaoDeOutraConexao(IEnumerable<JsonElement> investimentos, string conector, long? pessoa)
    {
        var tirados = 0;
        foreach (var inv in investimentos)
        {
            var idExterno = S(inv, "id") ?? "";
            if (idExterno.Length == 0 || _vinculos.Obter($"of-inv:{idExterno}") is not ("aplicacao", var alvo)) continue;
            var dono = _conn.QuerySingleOrDefault<(string? Layout, long? Pessoa, string? Criado)>(
                "SELECT o.layout AS Layout, ct.pessoa_id AS Pessoa, a.criado_em AS Criado FROM aplicacao_financeira a "
                + "LEFT JOIN conta ct ON ct.id = a.conta_id LEFT JOIN origem_import o ON o.id = a.origem_id WHERE a.id=@id",
                new { id = alvo });
            // Only a layout of the form "of:{connector}|…" counts as another connection.
            // Applications with no layout, or one that doesn't start with "of:", are never treated
            // as foreign.
            var daOutraConexao = dono.Layout is { } l && l.StartsWith("of:", StringComparison.Ordinal)
                                 && !l.StartsWith("of:" + conector + "|", StringComparison.Ordinal);
            // Differing holders are detected only when both the given person and the account's
            // person are known. A missing value on either side keeps the link.
            var deOutroTitular = pessoa is { } p && dono.Pessoa is { } q && q != p;
            if (daOutraConexao || deOutroTitular)
            {
                // Removes only the 'aplicacao' link of this investment. The application itself
                // stays in place.
                tirados += _conn.Execute("DELETE FROM of_vinculo WHERE id_externo=@k AND tipo='aplicacao'", new { k = $"of-inv:{idExterno}" });
            }
        }
        return tirados;
    }

    public (long id, string descricao)? ContratoQueJaExiste(JsonElement loan, long? pessoaId)
    {
        // Revolving credit and loans with no contracted amount, or a zero or negative one, never
        // match a registered contract.
        if (EhRotativo(loan) || N(loan, "contractAmount") is not { } contratado || contratado <= 0) return null;
        // With no "installments" object, a default JsonElement is passed on, and ParcelasMensais
        // decides what to do with it.
        var total = loan.ValueKind == JsonValueKind.Object
                    && loan.TryGetProperty("installments", out var plano)
                    && plano.ValueKind == JsonValueKind.Object
                        ? plano
                        : default;
        int? parcelasTotal = null;
        // If the installments can't be read, the total stays null. No contract's count can equal
        // null, so only a nearby start date can make a contract match.
        try { parcelasTotal = ParcelasMensais(loan, total).Parcelas; }
        catch (InvalidOperationException) { }
        var inicios = new List<DateTime>();
        // Each known start is a candidate. A contract matches if any candidate falls within 45
        // days of its start date.
        if (Dia(S(loan, "contractDate")) is { } dia) inicios.Add(DateTime.ParseExact(dia, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // O primeiro vencimento conta como um mês depois do início do contrato.
        if (Dia(S(loan, "firstInstallmentDueDate")) is { } v1)
            inicios.Add(DateTime.ParseExact(v1, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddMonths(-1));
        // Leaves out contracts already linked to an 'of-loan'. A contract with no person matches
        // any holder.
        var existentes = _conn.Query<(long Id, string Descricao, string ValorFinanciado, int ParcelasTotal, string DataInicio, long? PessoaId)>(
            "SELECT c.id, c.descricao, c.valor_financiado, c.parcelas_total, c.data_inicio, c.pessoa_id FROM contrato_financiamento c "
            + "WHERE c.ativa = 1 AND NOT EXISTS (SELECT 1 FROM of_vinculo v WHERE v.tipo = 'contrato' AND v.alvo_id = c.id AND v.id_externo LIKE 'of-loan:%') "
            + "AND (@pessoaId IS NULL OR c.pessoa_id IS NULL OR c.pessoa_id = @pessoaId)", new { pessoaId })
            .Where(c => decimal.TryParse(c.ValorFinanciado, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) && Math.Abs(v - contratado) <= 0.01m)
            .Where(c => c.ParcelasTotal == parcelasTotal || InicioPerto(c.DataInicio, inicios))
            .ToList();
        // Adopts only a single unambiguous match. Two or more candidates give null, and so does
        // none.
        return existentes.Count == 1 ? (existentes[0].Id, existentes[0].Descricao) : null;
    }

    private static bool InicioPerto(string inicioIso, IReadOnlyList<DateTime> inicios)
        => DateTime.TryParseExact(inicioIso, "yyyy-MM-dd", CultureInfo.InvariantCulture,
               DateTimeStyles.None, out var i)
           && inicios.Any(d => Math.Abs((d - i).TotalDays) <= 45);

    /// <summary>
    /// Empréstimo que o cliente cadastrou <b>antes</b> do Open Finance e que ainda não está
    /// vinculado. O cadastrado que casa é procurado pelo valor contratado e pelas datas de
    /// início, isto é, a da contratação e as das liberações
    /// (<see cref="EmprestimoPeloExtratoService"/>), e então é vinculado. <c>null</c> para
    /// crédito rotativo, para empréstimo já vinculado ou quando nenhum casa.
    /// </summary>
    public long? AdotarEmprestimoCadastradoPeloExtrato(JsonElement loan)
    {
        var idExterno = S(loan, "id") ?? "";
        if (idExterno.Length == 0 || EhRotativo(loan)) return null;
        // A link whose target no longer exists doesn't block adoption. The loan is matched again
        // and the link is overwritten.
        if (_vinculos.Obter($"of-loan:{idExterno}") is var jaVinculado && jaVinculado is { } v
            && _vinculos.AlvoExiste(v.Item1, v.Item2)) return null;
        if (N(loan, "contractAmount") is not { } contratado) return null;
        // The contract date comes first and the disbursement dates follow. All of them are passed
        // to CadastradoQueCasa as possible starts.
        var inicios = new List<string> { Dia(S(loan, "contractDate"))! };
        if (loan.ValueKind == JsonValueKind.Object
            && loan.TryGetProperty("disbursementDates", out var datas)
            && datas.ValueKind == JsonValueKind.Array)
        {
            inicios.AddRange(datas.EnumerateArray()
                .Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => Dia(x.GetString())!));
        }
        var id = new EmprestimoPeloExtratoService(_conn).CadastradoQueCasa(contratado, inicios);
        if (id is not { } c) return null;
        _vinculos.Definir($"of-loan:{idExterno}", "contrato", c);
        return c;
    }

    /// <summary>Adota o contrato de financiamento já cadastrado pelo <b>número do contrato</b>
    /// informado pela instituição. O cadastrado é aquele cuja descrição termina em
    /// «· contrato {número}». Se não há número, ou se não há exatamente um cadastrado com
    /// ele, recorre a <see cref="AdotarEmprestimoCadastradoPeloExtrato"/>. <c>null</c> quando
    /// o empréstimo já está vinculado ou nada casa.</summary>
    public long? AdotarEmprestimoPeloContrato(JsonElement loan)
    {
        var idExterno = S(loan, "id") ?? "";
        if (idExterno.Length == 0) return null;
        // Any existing link, even a stale one, stops adoption here.
        // AdotarEmprestimoCadastradoPeloExtrato alone rechecks whether the target still exists.
        if (_vinculos.Obter($"of-loan:{idExterno}") is not null) return null;
        if (S(loan, "contractNumber") is not { Length: > 0 } numero)
        {
            // Sem número de contrato: casa pelo valor e pelas datas.
            return AdotarEmprestimoCadastradoPeloExtrato(loan);
        }
        // The number is trimmed, and only descriptions that end with it match.
        var fim = "%· contrato " + numero.Trim();
        var candidatos = _conn.Query<long>(
            "SELECT id FROM contrato_financiamento WHERE ativa=1 AND descricao LIKE @sufixo",
            new { sufixo = fim })
            .ToList();
        if (candidatos.Count != 1)
        {
            // Nenhum ou mais de um cadastrado com esse número: casa pelo valor e pelas datas.
            return AdotarEmprestimoCadastradoPeloExtrato(loan);
        }
        _vinculos.Definir($"of-loan:{idExterno}", "contrato", candidatos[0]);
        return candidatos[0];
    }

    public string AtualizarPosicao(JsonElement inv)
    {
        var idExterno = S(inv, "id") ?? "";
        // A stale link, whose target was deleted, is treated like a missing one.
        if (_vinculos.Obter($"of-inv:{idExterno}") is not (var tipo, var alvo) || !_vinculos.AlvoExiste(tipo, alvo))
        {
            return "Registre a aplicação antes de atualizar.";
        }

        // O saldo vem em `balance` ou, na falta dele, em `amount`.
        var valor = N(inv, "balance") ?? N(inv, "amount")
            ?? throw new InvalidOperationException("A instituição não informou o saldo.");

        // Aplicação composta por títulos: a posição é a soma do que está ligado a ela.
        if (PosicaoPelaSoma(alvo))
        {
            // preços e taxas deste lote chegam antes de a posição ser somada
            ConhecerLeitura([inv]);
            // Assumes the sum exists whenever PosicaoPelaSoma returned true.
            var (soma, exposto, n) = SomaDosLigados(alvo).Value;
            PosicaoInformada.Registrar(_conn, alvo, soma, exposto);
            AporteDaEmissao(inv, alvo);
            return $"Posição atualizada para {Fmt(soma)} (a soma de {Plural.De(n, "título", "títulos")} da instituição).";
        }

        // A data informada pela instituição; sem ela, hoje.
        PosicaoInformada.Registrar(
            _conn,
            alvo,
            valor,
            Dia(S(inv, "date")) ?? _hojeIso);
        GuardarDetalheDaPosicao(alvo, inv);
        // Runs after the position and its detail are stored, so the recalculation sees the new
        // balance.
        new SaldoEItensDaCaixinha(_conn, _hojeIso).RecalcularDa(alvo);
        return $"Posição atualizada para {Fmt(valor)} ({Posicao}).";
    }

    /// <summary>
    /// Prévia de cada movimentação do investimento lido do Open Finance, com o que ela
    /// virará. Serve para o cliente ver e marcar as movimentações antes de importá-las.
    /// </summary>
    public IReadOnlyList<LinhaDaPrevia> PreviaDosMovimentos(JsonElement inv, IEnumerable<JsonElement> movimentos)
    {
        var ehRv = EhRendaVariavel(inv);
        var codLoc = (S(inv, "code") ?? "").Trim().ToUpperInvariant();
        var ativoLoc = ehRv && codLoc.Length > 0 ? _ativos.PorTicker(codLoc) : null;
        long? alvoAplic = null;
        if (!ehRv)
        {
            var iv = _vinculos.Obter($"of-inv:{S(inv, "id")}");
            alvoAplic = iv is var (ta, ia) && _vinculos.AlvoExiste(ta, ia) ? ia : null;
        }
        var linhas = new List<LinhaDaPrevia>();
        foreach (var j in movimentos)
        {
            var idm = S(j, "id") ?? "";
            var tipo = (S(j, "type") ?? "").ToUpperInvariant();
            // A data do lançamento; na falta dela, a do pregão.
            var data = Dia(S(j, "date")) ?? Dia(S(j, "tradeDate")) ?? "";
            var quant = N(j, "quantity");
            var valorU = N(j, "value");
            var total = N(j, "amount");
            string melhor;
            var entra = false;
            // The order of the checks matters. Date and id come before the duplicate check,
            // because the link key needs the id, and the type rules only apply to movements not
            // yet imported.
            if (data.Length == 0) melhor = "sem data — não entra";
            else if (idm.Length == 0) melhor = "sem id — não entra";
            else if (_vinculos.Obter($"of-mov:{idm}") is var vv && vv is var (tipoMov, alvo) && _vinculos.AlvoExiste(tipoMov, alvo)) melhor = "já está no BRABELIX";
            else if (tipo == "TAX") melhor = "imposto: só registro — o critério fiscal é seu (não entra sozinho)";
            else if (tipo == "TRANSFER") melhor = "transferência de custódia: só registro (não entra)";
            else if (tipo == "INTEREST") melhor = "provento (dividendo, JCP, rendimento de FII ou cupom): só registro — lance em Proventos com o tipo certo, que decide o imposto";
            // Na renda variável, a amortização só ajusta o custo do ativo. Na renda fixa, ela
            // entra como resgate da aplicação.
            else if (tipo == "AMORTIZATION" && ehRv) melhor = "amortização (devolução de parte do principal): só registro — ajusta o custo do ativo, que é critério seu";
            else if (!(tipo == "BUY" || tipo == "SELL" || tipo == "AMORTIZATION")) melhor = $"tipo «{tipo}»: só registro";
            else if (ehRv)
            {
                if (quant is not { } q || q <= 0) melhor = "sem quantidade — não entra";
                else
                {
                    if (ativoLoc is not null
                        && JaVeioPelaNota(ativoLoc.Id, data, tipo == "BUY" ? "compra" : "venda", q))
                    {
                        melhor = "já veio pela nota de corretagem (mesmo ativo, data, tipo e quantidade) — não entra em dobro";
                    }
                    else
                    {
                        melhor = tipo == "BUY" ? "entra como COMPRA" : "entra como VENDA";
                        entra = true;
                        var outros = DespesasDaMovimentacao(j).Outros;
                        // The "other" expenses only show up in the message here. At import they
                        // are recorded only on a sale.
                        if (outros > 0) melhor += " · outros impostos de " + outros.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))
                                                  + " (inclui o IR de day trade) ficam fora do custo — confira na nota";
                    }
                }
            }
            else if (alvoAplic is not { } aplic) melhor = "registre a aplicação antes («Registrar aplicação») — depois a movimentação entra como aporte/resgate";
            else if ((total ?? valorU) is not { } v || v == 0) melhor = "sem valor — não entra";
            else { melhor = tipo == "BUY" ? "entra como APORTE" : (tipo == "AMORTIZATION" ? "entra como RESGATE (amortização: devolução de parte do principal)" : "entra como RESGATE"); entra = true; }
            // Clone keeps the movement usable after the source JsonDocument is disposed.
            linhas.Add(new LinhaDaPrevia(idm, data, tipo, quant, valorU, total, melhor, entra, j.Clone()));
        }
        return linhas;
    }

    // A taxa de corretagem e o IR de day trade da movimentação.
    public static (decimal Taxa, decimal Custos) CustosDaCorretagem(JsonElement m)
    {
        var (taxa, irDayTrade, _) = DespesasDaMovimentacao(m);
        return (taxa, irDayTrade);
    }

    /// <summary>Despesas do recibo da movimentação. O IR de day trade vem de
    /// <c>incomeTax</c> e os outros custos vêm de <c>other</c>. Em Taxa fica a soma de todas
    /// as demais despesas.</summary>
    public static (decimal Taxa, decimal IrDayTrade, decimal Outros) DespesasDaMovimentacao(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object || !m.TryGetProperty("expenses", out var ex)
            || ex.ValueKind != JsonValueKind.Object)
            return (0m, 0m, 0m);
        var taxa = 0m; var day = 0m; var outros = 0m;
        foreach (var d in ex.EnumerateObject())
        {
            if (d.Value.ValueKind != JsonValueKind.Number) continue;
            // Signs are dropped, so refunds reported as negative numbers still add to the cost.
            var v = Math.Abs(d.Value.GetDecimal());
            // Names match exactly and are case-sensitive. Any other number, "IncomeTax" for
            // example, goes into Taxa.
            if (d.NameEquals("incomeTax")) day += v; else if (d.NameEquals("other")) outros += v; else taxa += v;
        }
        return (taxa, day, outros);
    }

    /// <summary>Indica se já existe operação do mesmo ativo, com a mesma data, o mesmo tipo
    /// e a mesma quantidade. É o caso da operação que veio pela nota de corretagem.</summary>
    private bool JaVeioPelaNota(long ativoId, string data, string tipo, decimal quantidade)
        => _conn.ExecuteScalar<long>(
               "SELECT count(*) FROM operacao WHERE ativo_id=@ativoId AND data=@data AND tipo=@tipo AND CAST(quantidade AS REAL)=CAST(@q AS REAL)",
               new { ativoId, data, tipo, q = quantidade.ToString(CultureInfo.InvariantCulture) }) > 0;

    /// <summary>Importa as movimentações marcadas para entrar.</summary>
    public (int Registrados, string Resumo) ImportarMovimentos(JsonElement inv, IEnumerable<LinhaDaPrevia> marcadas, string conector)
        => ImportarMovimentos(inv, marcadas, conector, null);

    /// <summary>Idem. Um ativo de renda variável no exterior entra pela conta informada
    /// nesse lugar. Sem essa conta nada é gravado, e o cliente é avisado.</summary>
    public (int Registrados, string Resumo) ImportarMovimentos(JsonElement inv, IEnumerable<LinhaDaPrevia> marcadas, string conector, Conta? contaNoExterior)
    {
        var ehRv = EhRendaVariavel(inv);
        var codLoc = (S(inv, "code") ?? "").Trim().ToUpperInvariant();
        var marcados = marcadas.Where(l => l.Entra).ToList();
        // Nothing is written, not even an import origin, when no line is marked.
        if (marcados.Count == 0) return (0, "Nenhuma movimentação marcada para entrar.");
        if (ehRv && Lugar(inv).Lugar == "exterior")
        {
            var moedaR = MoedaDe(inv);
            if (contaNoExterior is null)
                return (0,
                    $"«{codLoc}» está no exterior: as operações entram pela porta do Exterior, na conta desta instituição {(moedaR == "BRL" ? "no exterior" : "em " + moedaR)}. "
                    + "Ligue essa conta (Cadastros › Contas ou a tabela do Open Finance) e importe de novo. Nada foi gravado.");
            var (registrados, resumo, parou) = ImportarOperacoesNoExterior(inv, marcados, contaNoExterior, moedaR);
            // A stop after some operations were written still shows the summary before the reason.
            // With no stop and nothing written, the operations were already present.
            return (registrados, parou == null ? (registrados == 0 ? "Essas operações já estavam no exterior." : resumo)
                                    : (registrados > 0 ? resumo + " Parou: " : "") + parou);
        }
        // One origin per batch. The first 12 hex characters of a new Guid make the key unique for
        // each import.
        var origem = _origens.Inserir(new OrigemImport(0, "open-finance", "Open Finance · " + conector + " · movimentações de " + (S(inv, "name") ?? codLoc), "of-mov-lote:" + Guid.NewGuid().ToString("N")[..12], "of:" + conector + "|movimentos", ""));
        var n = 0;
        if (ehRv)
        {
            var ativo = _ativos.PorTicker(codLoc) ?? _ativos.Inserir(Ativo.Novo(codLoc, ClasseDoAtivo(inv), "BRL", S(inv, "name")));
            foreach (var l in marcados)
            {
                // Marked variable-income lines always carry a positive quantity, because the
                // preview sets Entra only then.
                var q = l.Quantidade!.Value;
                // Sem preço unitário, ele sai do total dividido pela quantidade.
                var v = l.Valor ?? (l.Total.HasValue && q != 0 ? Math.Abs(l.Total.Value) / q : 0);
                var (taxa, outrosCustos) = CustosDaCorretagem(l.Json);
                var op = _operacoes.Inserir(Operacao.Nova(ativo.Id, l.Tipo == "BUY" ? "compra" : "venda",
                    l.Data, q, v, taxa, null, origem.Id,
                    l.Tipo == "SELL" ? outrosCustos : 0m));
                // The 'of-mov' link makes the preview report this movement as already in BRABELIX
                // next time.
                _vinculos.Definir($"of-mov:{l.Id}", "operacao", op.Id);
                n++;
            }
            return (n, Plural.De(n, "operação", "operações") + " de «" + codLoc + "» entraram (o preço médio e o imposto saem do histórico, como sempre).");
        }
        // Unlike the preview, this doesn't check that the linked application still exists.
        var aplic = _vinculos.Obter($"of-inv:{S(inv, "id")}") is (_, var a) ? a : throw new InvalidOperationException("Registre a aplicação antes.");
        foreach (var l in marcados)
        {
            // O total da movimentação tem precedência sobre o valor.
            var v = Math.Abs(l.Total ?? l.Valor!.Value);
            var evento = _eventos.Inserir(EventoAplicacao.Novo(aplic, l.Tipo == "BUY" ? "aporte" : "resgate", l.Data, v, origem.Id));
            // O vínculo do evento impede que a movimentação entre de novo.
            _vinculos.Definir($"of-mov:{l.Id}", "evento", evento.Id);
            n++;
        }
        return (n, Plural.De(n, "movimentação", "movimentações") + " entraram como aporte/resgate da aplicação.");
    }

    private static string ClasseDoAtivo(JsonElement inv)
    {
        var t = (S(inv, "type") ?? "").ToUpperInvariant();
        var s = (S(inv, "subtype") ?? "").ToUpperInvariant();
        if (t == "ETF") return "etf";
        // Any subtype that contains REAL_ESTATE is classed as a real estate fund, not only an
        // exact "FII".
        if (s.Contains("REAL_ESTATE") || s == "FII") return "fii";
        if (s == "BDR") return "bdr";
        return "acao";
    }

    /// <summary>
    /// A taxa mensal do contrato. Vale a informada pela instituição. Sem ela, vale a taxa
    /// implícita no valor contratado, no número de parcelas e na próxima parcela, mas só
    /// quando é positiva. <c>null</c> quando não há nenhuma das duas.
    /// </summary>
    public static decimal? TaxaDoContrato(JsonElement loan, decimal contratado, int total)
    {
        if (TaxaMensalInformada(loan) is { } taxa) return taxa;
        if (N(loan, "nextInstallmentAmount") is not { } primeira) return null;
        var implicita = TaxaMensalImplicita(contratado, total, primeira);
        // A zero or negative implied rate, as with installments that don't cover the principal,
        // counts as no rate at all.
        return implicita > 0 ? implicita : null;
    }

    /// <summary>Contrato parcelado sem taxa: não é rotativo e tem valor contratado, mas não
    /// tem taxa informada nem taxa implícita positiva. Devolve <c>false</c> quando as parcelas
    /// não podem ser lidas.</summary>
    public static bool SemTaxa(JsonElement loan)
    {
        if (EhRotativo(loan) || N(loan, "contractAmount") is not { } contratado) return false;
        var plano = loan.ValueKind == JsonValueKind.Object
                    && loan.TryGetProperty("installments", out var p)
                    && p.ValueKind == JsonValueKind.Object
                        ? p
                        : default;
        // An unreadable installment plan is reported as "has a rate", so the loan is not flagged.
        try { return TaxaDoContrato(loan, contratado, ParcelasMensais(loan, plano).Parcelas) is null; }
        catch (InvalidOperationException) { return false; }
    }
}
