using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

public sealed partial class CarteiraDoOpenFinance
{
    /// <summary>
    /// Traz os eventos em moeda estrangeira para a aplicação do exterior, cada um com a PTAX do dia.
    /// <paramref name="aplicacaoId"/> vem da linha que o usuário escolheu na prévia (null = criar uma nova).
    /// </summary>
    public (int Importados, string Aviso, string? Erro, bool FaltaEscolha, long? AplicacaoId) ImportarTituloNoExterior(
        JsonElement inv, IEnumerable<JsonElement> movimentos, IReadOnlyList<CompraInformada>? compras, long? aplicacaoId,
        Conta contaDaCompra, Conta contaDaVenda, string moeda)
    {
        var invId = S(inv, "id") ?? "";
        var instituicao = TextoSemDocumento.Mascarar(NomeDaInstituicao(inv));
        // a chave do vínculo é o id do título, não do evento
        var chaveDoVinculo = PrefixoTituloNoExterior + invId;

        var eventos = new List<(string Id, string Tipo, string Data, decimal Quantidade, decimal Valor)>();
        foreach (var m in movimentos)
        {
            var tipo = (S(m, "type") ?? "").ToUpperInvariant();
            var data = Dia(S(m, "date")) ?? Dia(S(m, "tradeDate"));
            var quantidade = N(m, "quantity");
            // The movement's amount wins. Otherwise the total is unit value times quantity, e.g.
            // 10.5 × 3 = 31.5. If either of those is missing the result is null and the movement
            // is skipped below.
            var valor = N(m, "amount") ?? N(m, "value") * quantidade;
            // Movements with no day, no value or a zero value never become events.
            if (data is null || valor is null or 0m) continue;
            // A buy or sale needs a positive quantity. INTEREST keeps quantity 0, and any other
            // type is ignored.
            if ((tipo == "BUY" || tipo == "SELL") && quantidade is > 0m)
                eventos.Add((S(m, "id") ?? "", tipo == "BUY" ? "compra" : "venda", data, quantidade.Value, Math.Abs(valor.Value)));
            else if (tipo == "INTEREST")
                eventos.Add((S(m, "id") ?? "", "rendimento", data, 0m, Math.Abs(valor.Value)));
        }

        // a API do Open Finance não manda compra nem venda de renda fixa, só os rendimentos. Sem o que o extrato deu, cai para a
        // compra que o usuário aceitou na prévia.
        if (!eventos.Any(e => e.Tipo == "compra") && compras is { Count: > 0 })
            eventos.AddRange(compras.Select((c, i) => ($"informada:{invId}:{i}", "compra", c.Data, c.Quantidade, c.Valor)));

        // An investment that already holds a contribution (aporte) can take income and sales
        // without a new purchase. This is what lets later imports go on after the first one.
        var jaAtrelada = aplicacaoId is { } a0 &&
                         _conn.ExecuteScalar<long>("SELECT count(*) FROM evento_exterior WHERE aplicacao_exterior_id=@a0 AND tipo='aporte'", new { a0 }) > 0;
        if (!eventos.Any(e => e.Tipo == "compra") && !jaAtrelada)
            // sem compra (nem do extrato, nem informada) e sem aplicação que já tenha aporte: falta o usuário informar a compra
            return (0, "", null, true, aplicacaoId);

        var rep = new PreferenciaRepository(_conn);
        var ops = new OperacaoNoExteriorService(_conn);
        long? atual = aplicacaoId;
        var importados = 0;
        // Events run in day order, and on the same day the sale goes after the buys, so a sale
        // always finds the position that day's buys built. The ordinal sort keeps the day order
        // only if Dia returns text that sorts by date.
        foreach (var e in eventos.OrderBy(e => e.Data, StringComparer.Ordinal).ThenBy(e => e.Tipo == "venda" ? 1 : 0))
        {
            // Each event id marked "1" is skipped on later runs. Events without an id are never
            // marked and rely only on the match against what the investment already holds.
            if (e.Id.Length > 0 && rep.Obter(PrefixoMovimentoNoExterior + e.Id) == "1") continue;
            if (atual is { } app && JaNaAplicacaoDoExterior(app, e.Tipo, e.Data, e.Quantidade, e.Valor))
            {
                // The event is marked even when it was found, not imported, so the check against
                // the database is not repeated.
                if (e.Id.Length > 0) rep.Definir(PrefixoMovimentoNoExterior + e.Id, "1");
                continue;
            }
            var (aviso, id) = ops.RegistrarNaAplicacao(atual, instituicao, e.Tipo, e.Data, e.Quantidade, e.Valor,
                e.Tipo == "venda" ? contaDaVenda ?? contaDaCompra : contaDaCompra, moeda, Br);
            // A missing rate or a sale larger than the position stops the import. What was already
            // registered stays, and the error goes back with the investment reached so far.
            if (aviso.StartsWith("Sem PTAX", StringComparison.Ordinal) || aviso.StartsWith("Você está vendendo", StringComparison.Ordinal))
            {
                // o que já entrou antes fica. Mas o vínculo ganha a aplicação que já existe.
                if (atual is { } aplanterior && invId.Length > 0)
                    rep.Definir(chaveDoVinculo, aplanterior.ToString(CultureInfo.InvariantCulture));
                return (importados, "", aviso, false, atual);
            }
            // With no investment chosen, the first registration creates one, and every later event
            // reuses the id it returns.
            atual = id;
            importados++;
            if (e.Id.Length > 0) rep.Definir(PrefixoMovimentoNoExterior + e.Id, "1");
        }
        // The link is keyed by the security id. It is written only when there is an investment and
        // the security has an id.
        if (atual is { } appFinal && invId.Length > 0)
            rep.Definir(chaveDoVinculo, appFinal.ToString(CultureInfo.InvariantCulture));
        return (importados, importados == 0 ? "" :
            $"{Plural.De(importados, "evento", "eventos")} de «{instituicao}» entraram no exterior (IRPF › Bens e renda no exterior), cada um com a PTAX do dia.", null, false, atual);
    }

    /// <summary>
    /// Se o evento já está na aplicação do exterior. Compara pelo que já está na aplicação; no rendimento, com uma tolerância de
    /// meio centavo no valor.
    /// </summary>
    private bool JaNaAplicacaoDoExterior(long app, string tipo, string data, decimal q, decimal valor)
    {
        // Income matches by day and amount within half a cent, e.g. 12.004 matches 12.000. Buys
        // and sales instead match by the exact quantity, as aporte or alienacao.
        if (tipo == "rendimento")
            return _conn.ExecuteScalar<long>(
                "SELECT count(*) FROM evento_exterior WHERE aplicacao_exterior_id=@app AND tipo='rendimento' AND data=@data AND abs(CAST(valor_moeda AS REAL) - CAST(@v AS REAL)) < 0.005",
                new { app, data, v = valor.ToString(CultureInfo.InvariantCulture) }) > 0;
        return _conn.ExecuteScalar<long>(
            "SELECT count(*) FROM evento_exterior WHERE aplicacao_exterior_id=@app AND tipo=@t AND data=@data AND CAST(quantidade AS REAL)=CAST(@q AS REAL)",
            new { app, t = tipo == "venda" ? "alienacao" : "aporte", data, q = q.ToString(CultureInfo.InvariantCulture) }) > 0;
    }

    /// <summary>
    /// Ações e BDRs em moeda estrangeira: o custo de cada compra informada vira operação ao PTAX do dia, na mesma tabela das
    /// operações lançadas na mão. A compra que já está no exterior fica de fora.
    /// </summary>
    public (int Importados, string? Erro) ImportarComprasDoPapelNoExterior(JsonElement inv, IReadOnlyList<CompraInformada> compras, Conta conta, string moeda)
    {
        var ticker = (S(inv, "code") ?? S(inv, "name") ?? "").Trim().ToUpperInvariant();
        var ops = new OperacaoNoExteriorService(_conn);
        var importados = 0;
        foreach (var c in compras.OrderBy(c => c.Data, StringComparer.Ordinal))
        {
            // A purchase with the same ticker, currency, day and quantity already abroad is not
            // registered again.
            if (JaNoExterior(ticker, moeda, c.Data, "aporte", c.Quantidade)) continue;
            // The stored price is the unit cost: total over quantity, e.g. 100 / 4 = 25. No
            // brokerage fee is recorded for these purchases.
            var aviso = ops.Registrar("compra", ticker, c.Data, c.Quantidade, c.Valor / c.Quantidade, 0m, conta, moeda, Br);
            // The same two warnings stop the loop here too. Purchases registered before the
            // warning stay.
            if (aviso.StartsWith("Sem PTAX", StringComparison.Ordinal) || aviso.StartsWith("Você está vendendo", StringComparison.Ordinal))
                return (importados, aviso);
            importados++;
        }
        return (importados, null);
    }

    /// <summary>
    /// Em que lugar do mundo a instituição diz que esta aplicação está: pelo ISIN, se vier; senão pela moeda. Sem moeda, ou renda
    /// variável em reais sem ISIN, pergunta-se o lugar a quem importa.
    /// </summary>
    public static LugarDaAplicacao Lugar(JsonElement inv)
    {
        // An ISIN wins over the currency.
        var pelaOrigem = LocalPeloIsin(inv);
        if (pelaOrigem is not null)
            return new LugarDaAplicacao(pelaOrigem, false,
                pelaOrigem == "brasil" ? "No Brasil (pelo ISIN que a instituição manda)" : "No exterior (pelo ISIN que a instituição manda)");
        // Any currency other than BRL means the asset is held abroad. Without a currency the user
        // is asked.
        if (MoedaInformada(inv) && MoedaDe(inv) != "BRL")
            return new LugarDaAplicacao("exterior", false, "Conta em moeda estrangeira: fica numa instituição no exterior");
        if (!MoedaInformada(inv))
            return new LugarDaAplicacao(null, true, "A instituição não disse onde o ativo está: escolha no Brasil ou no exterior.");
        // sem ISIN e em reais: ativo brasileiro, a não ser que seja ação/BDR, que precisa do ISIN ou da escolha: uma ação sem o
        // ISIN poderia ser de uma empresa no exterior
        if (!EhRendaVariavel(inv))
            return new LugarDaAplicacao("brasil", false, null);
        return new LugarDaAplicacao(null, true, "A instituição não disse onde o ativo está: escolha no Brasil ou no exterior.");
    }

    /// <summary>
    /// As aplicações ativas da declaração do IR que cabem nesta posição do Open Finance: mesma classe, mesma pessoa (quando dada), do
    /// banco pelo nome ou pela instituição da conta, e que ainda não foram vinculadas automaticamente a um título.
    /// </summary>
    public IReadOnlyList<(long Id, string Nome, decimal ValorAplicado)> CandidatasDaDeclaracao(JsonElement inv, string conector, long? pessoa)
    {
        // Equities, pensions and an empty connector never get tax-return candidates.
        if (string.IsNullOrWhiteSpace(conector) || EhRendaVariavel(inv) || EhPrevidencia(inv)) return [];
        // se a instituição tem caixinhas, o usuário vincula pela caixinha
        if (CaixinhasDaInstituicao(conector, pessoa).Count > 0) return [];
        var (classe, _) = ClasseETipo(inv);
        List<(long Id, string Nome, string Valor, string? Instituicao)> candidatas;
        try
        {
            // Only active tax-return investments of the same class are candidates. When a person
            // is given, the account must belong to that person. Investments already linked by an
            // of-auto: or of-res: key are left out.
            candidatas = _conn.Query<(long, string, string, string?)>(
                "SELECT a.id, a.nome, a.valor_aplicado, ct.instituicao FROM aplicacao_financeira a JOIN origem_import o ON o.id = a.origem_id LEFT JOIN conta ct ON ct.id = a.conta_id WHERE a.ativa=1 AND o.tipo='dirpf' AND a.classe=@classe AND (@pessoa IS NULL OR ct.pessoa_id = @pessoa) AND NOT EXISTS (SELECT 1 FROM of_vinculo v WHERE v.tipo='aplicacao' AND v.alvo_id = a.id AND (v.id_externo LIKE 'of-auto:%' OR v.id_externo LIKE 'of-res:%'))",
                new { classe, pessoa }).ToList();
        }
        catch (SqliteException) { return []; }
        // The bank can match either by the investment's name or by the institution of its account.
        var da = candidatas.Where(c => BRABELIX.App.ViewModels.OpenFinanceViewModel.DaMesmaInstituicao(c.Nome, conector) ||
                                        c.Instituicao is not null && BRABELIX.App.ViewModels.OpenFinanceViewModel.DaMesmaInstituicao(c.Instituicao, conector)).ToList();
        // Mais de uma do mesmo banco: ficam as que têm no nome o produto que a instituição diz que o título é, se houver alguma.
        if (da.Count > 1)
        {
            var texto = ((S(inv, "subtype") + " " + S(inv, "name")).ToUpperInvariant());
            var produtos = new[] { "CDB", "RDB", "LCA", "LCI", "LTN", "LFT", "NTN", "TESOURO", "CRI", "CRA", "DEBENTURE", "FUNDO" }
                .Where(p => texto.Contains(p, StringComparison.Ordinal)).ToList();
            var porProduto = da.Where(c => produtos.Any(p => c.Nome.ToUpperInvariant().Contains(p, StringComparison.Ordinal))).ToList();
            // The product filter narrows the list only when at least one candidate names a
            // product. Otherwise every candidate from the bank stays.
            if (porProduto.Count >= 1) da = porProduto;
        }
        // A stored amount that does not parse as invariant decimal comes back as 0.
        return da.Select(x => (x.Id, x.Nome, decimal.TryParse(x.Valor, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m)).ToList();
    }

    /// <summary>
    /// As aplicações da declaração que batem com este título do Open Finance. Nenhuma quando o título já está vinculado (a não ser
    /// a uma aplicação do próprio Open Finance, sem posição pela soma e sem caixinha), quando não tem saldo, ou quando está pendente
    /// ou em saque total.
    /// </summary>
    public IReadOnlyList<(long Id, string Nome, decimal ValorAplicado)> DeclaracoesDoTitulo(JsonElement inv, string conector, long? pessoa)
    {
        IReadOnlyList<(long, string, decimal)> nenhuma = Array.Empty<(long, string, decimal)>();
        var id = S(inv, "id") ?? "";
        if (id.Length == 0) return nenhuma;
        // A escolha do usuário prevalece sobre a evidência do saldo.
        var jaVinculado = _vinculos.Obter("of-inv:" + id);
        // A link counts only if its target still exists. A link to a deleted record is treated as
        // no link.
        if (jaVinculado is { } v && _vinculos.AlvoExiste(v.tipo, v.alvoId))
        {
            // A link to an Open Finance investment may still be matched, as long as that
            // investment has no summed position and no savings box. Any other link blocks
            // matching.
            if (!(v.tipo == "aplicacao" && DoOpenFinance(v.alvoId) && !PosicaoPelaSoma(v.alvoId) && CaixinhaDaAplicacao(v.alvoId) is null))
                return nenhuma;
            return CandidatasDaDeclaracao(inv, conector, pessoa);
        }
        // sem saldo, ou saldo zero: não há o que casar
        if ((N(inv, "balance") ?? N(inv, "amount")) is null or 0m)
            return nenhuma;
        if ((S(inv, "status") ?? "").Trim().ToUpperInvariant() == "PENDING")
            return nenhuma;
        if ((S(inv, "status") ?? "").Trim().ToUpperInvariant() == "TOTAL_WITHDRAWAL")
            return nenhuma;
        return CandidatasDaDeclaracao(inv, conector, pessoa);
    }

    /// <summary>O nome de uma aplicação.</summary>
    public string? NomeDaAplicacao(long id) => _aplicacoes.Obter(id)?.Nome;

    /// <summary>Traz as operações de renda variável dos dias marcados, com o dinheiro no pulmão (garantido) e o evento de conta ligados por vínculo desfazível.</summary>
    public (int Importadas, string Aviso) ImportarOperacoesComDinheiro(JsonElement inv,
        IEnumerable<LinhaDaPrevia> marcadas, string conector, long? contaDaPosicao, long contaDoDinheiro, long? contaDaVenda = null)
    {
        // Only equities reach here. Any other class throws.
        if (!EhRendaVariavel(inv)) throw new InvalidOperationException("Só a renda variável entra por operação.");
        var ticker = (S(inv, "code") ?? "").Trim().ToUpperInvariant();
        var selecionadas = marcadas
            .Where(l => l.Entra && (l.Tipo == "BUY" || l.Tipo == "SELL"))
            .OrderBy(l => l.Data, StringComparer.Ordinal).ToList();
        if (selecionadas.Count == 0) return (0, "");

        // Every batch gets its own origin record with a random 12-hex-character key, so each
        // import run can be undone on its own.
        var origem = _origens.Inserir(new OrigemImport(0, "open-finance",
            "Open Finance · " + conector + " · movimentações de " + (S(inv, "name") ?? ticker),
            "of-mov-lote:" + Guid.NewGuid().ToString("N")[..12], "of:" + conector + "|movimentos", ""));
        // The asset is created in BRL when the ticker is not known yet.
        var ativo = _ativos.PorTicker(ticker)
            ?? _ativos.Inserir(BRABELIX.Data.Domain.Ativo.Novo(ticker, ClasseDoAtivo(inv), "BRL", S(inv, "name")));
        var pernas = new BRABELIX.Data.Services.PernaDoDinheiroService(_conn);
        var importadas = 0; var reaproveitadas = 0;
        foreach (var l in selecionadas)
        {
            var tipoOp = l.Tipo == "BUY" ? "compra" : "venda";
            var quantidade = l.Quantidade.Value;
            // Without a unit price, the price is the absolute total over quantity, e.g. 250 / 10 =
            // 25. With zero quantity the price is 0.
            var preco = l.Valor ?? (l.Total is { } tot && quantidade != 0 ? Math.Abs(tot) / quantidade : 0m);
            var (corretagem, emolumentos) = CustosDaCorretagem(l.Json);
            // na venda, o segundo custo entra como imposto da operação
            var imposto = tipoOp == "venda" ? emolumentos : 0m;
            var op = _operacoes.Inserir(BRABELIX.Data.Domain.Operacao.Nova(ativo.Id, tipoOp, l.Data, quantidade, preco,
                corretagem, contaDaPosicao, origem.Id, irrf: imposto));
            // The movement id links to the operation, which is what makes the import undoable.
            _vinculos.Definir("of-mov:" + l.Id, "operacao", op.Id);
            // Garantir may reuse a cash line already in the statement instead of creating one.
            // Sales go to the sale account when given.
            var perna = pernas.Garantir(tipoOp == "venda" ? contaDaVenda ?? contaDoDinheiro : contaDoDinheiro, l.Data, BRABELIX.Data.Services.PernaDoDinheiroService.ValorDaPerna(tipoOp, quantidade, preco, corretagem, imposto), BRABELIX.Data.Services.PernaDoDinheiroService.DescricaoDaPerna(tipoOp, quantidade, ticker, preco, "BRL"), origem.Id);
            pernas.AmarrarOperacao(op.Id, perna.LancamentoId);
            // Reused lines are counted only for the message, to show they were tied and not
            // counted twice.
            if (perna.JaExistia) reaproveitadas++;
            importadas++;
        }
        // If the account is not found, the message falls back to the word "conta".
        var conta = _conn.ExecuteScalar<string>("SELECT nome FROM conta WHERE id=@contaDoDinheiro", new { contaDoDinheiro }) ?? "conta";
        return (importadas, $"{Plural.De(importadas, "operação", "operações")} de «{ticker}» entraram, com o dinheiro em «{conta}»" +
            (reaproveitadas > 0 ? $" ({Plural.De(reaproveitadas, "linha do extrato amarrada", "linhas do extrato amarradas")}, sem contar duas vezes)" : "") + ".");
    }

    /// <summary>
    /// Ações e BDR em conta estrangeira: os dias marcados viram operação no exterior, na moeda dada, ao PTAX do dia. É a decisão do
    /// usuário na prévia (escolhi o exterior).
    /// </summary>
    public (int Importadas, string Aviso, string? Erro) ImportarOperacoesNoExterior(JsonElement inv,
        IEnumerable<LinhaDaPrevia> marcadas, Conta contaDoDinheiro, string moeda, Conta? contaDaVenda = null)
    {
        if (!EhRendaVariavel(inv)) throw new InvalidOperationException("Só a renda variável entra por operação.");
        var ticker = (S(inv, "code") ?? S(inv, "name") ?? "").Trim().ToUpperInvariant();
        var ops = new OperacaoNoExteriorService(_conn);
        var importadas = 0;
        foreach (var l in marcadas.Where(l => l.Entra && (l.Tipo == "BUY" || l.Tipo == "SELL")).OrderBy(l => l.Data, StringComparer.Ordinal))
        {
            var tipoOp = l.Tipo == "BUY" ? "compra" : "venda";
            var quantidade = l.Quantidade.Value;
            var preco = l.Valor ?? (l.Total is { } tot && quantidade != 0 ? Math.Abs(tot) / quantidade : 0m);
            var (corretagem, _) = CustosDaCorretagem(l.Json);
            // a operação que já está no exterior fica de fora
            if (JaNoExterior(ticker, moeda, l.Data, tipoOp == "compra" ? "aporte" : "alienacao", quantidade)) continue;
            var aviso = ops.Registrar(tipoOp, ticker, l.Data, quantidade, preco, corretagem,
                tipoOp == "venda" ? contaDaVenda ?? contaDoDinheiro : contaDoDinheiro, moeda, Br);
            // The loop stops at the first missing rate or oversized sale. Earlier operations stay.
            if (aviso.StartsWith("Sem PTAX", StringComparison.Ordinal) || aviso.StartsWith("Você está vendendo", StringComparison.Ordinal))
                return (importadas, "", aviso);
            importadas++;
        }
        return (importadas, importadas == 0 ? "" :
            $"{Plural.De(importadas, "operação", "operações")} de «{ticker}» entraram no exterior, com o dinheiro em «{contaDoDinheiro.Nome}» (IRPF › Bens e renda no exterior).", null);
    }

    /// <summary>
    /// Ticker and currency are uppercased on the stored side only, so both arguments must already
    /// be uppercase to match.
    /// </summary>
    private bool JaNoExterior(string ticker, string moeda, string data, string tipoDoEvento, decimal quantidade) =>
        _conn.ExecuteScalar<long>(
            "SELECT count(*) FROM evento_exterior e JOIN aplicacao_exterior a ON a.id = e.aplicacao_exterior_id " +
            "WHERE upper(a.ticker)=@ticker AND upper(a.moeda)=@moeda AND e.data=@data AND e.tipo=@tipoDoEvento AND CAST(e.quantidade AS REAL)=CAST(@q AS REAL)",
            new { ticker, moeda, data, tipoDoEvento, q = quantidade.ToString(CultureInfo.InvariantCulture) }) > 0;

    /// <summary>
    /// A aplicação ativa do exterior com este ticker e esta moeda, com a posição que tem na moeda.
    /// </summary>
    public (long Id, string Nome, decimal DinheiroNaMoeda)? NoExteriorPeloTicker(string ticker, string moeda)
    {
        try
        {
            // With several active matches, the oldest id wins.
            var id = _conn.QuerySingleOrDefault<(long, string)?>(
                "SELECT id, nome FROM aplicacao_exterior WHERE upper(ticker)=@t AND upper(moeda)=@m AND ativa=1 ORDER BY id LIMIT 1",
                new { t = ticker.ToUpperInvariant(), m = moeda.ToUpperInvariant() });
            return id is { } v ? (v.Item1, v.Item2, new BRABELIX.Data.Services.PernaDoDinheiroService(_conn).PosicaoNoExterior(v.Item1)) : null;
        }
        catch (SqliteException) { return null; }
    }
}
