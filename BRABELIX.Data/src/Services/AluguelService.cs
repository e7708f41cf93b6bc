using System.Data;
using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>
/// Aluguel de ações, dos dois lados.
///
///   doador:  empresta as ações; a posição continua dele. Informa a remuneração bruta
///            e o IR retido na fonte; não tem taxa paga nem emolumentos.
///   tomador: pega as ações emprestadas, vende a descoberto e depois recompra.
///            Informa a taxa paga e os emolumentos; não tem remuneração nem IR retido.
/// </summary>
public sealed class AluguelService
{
    /// <summary>
    /// The "#,##0" format uses a dot as the thousands separator here, so 1234 prints as "1.234".
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");

    private readonly SqliteConnection _conn;
    private readonly AluguelRepository _repo;

    public AluguelService(SqliteConnection conn)
    {
        _conn = conn;
        _repo = new AluguelRepository(conn);
    }

    private Dictionary<long, string> Tickers() =>
        new AtivoRepository(_conn).Listar().ToDictionary(a => a.Id, a => a.Ticker);

    /// <summary>
    /// Turns "aaaa-mm-dd" into "dd/mm/aaaa" for messages. A string shorter than ten characters
    /// comes back unchanged.
    /// </summary>
    private static string Dia(string iso) =>
        iso.Length >= 10 ? $"{iso[8..10]}/{iso[5..7]}/{iso[0..4]}" : iso;

    // ═════════════════════════════════════════════════════════════════════
    //  A HISTÓRIA VISTA PELO TOMADOR
    // ═════════════════════════════════════════════════════════════════════

    private IReadOnlyList<AluguelContrato> Contratos(long? pessoaId) =>
        pessoaId is { } p ? _repo.DaPessoa(p) : _repo.Todos();

    /// <summary>Resultado do tomador, por mês e com o empréstimo em aberto.</summary>
    public HistoriaDoAluguel Historia(long? pessoaId = null, string? hojeIso = null)
    {
        try
        {
            var contratos = Contratos(pessoaId);
            // With no contracts, operations and tickers are never loaded.
            return contratos.Count == 0
                ? HistoriaDoAluguel.Vazia
                : ApuracaoDoAluguel.Tomador(
                    contratos, _repo.Operacoes(), Tickers(), hojeIso);
        }
        catch (SqliteException)
        {
            // Base antiga, sem as tabelas do aluguel: o resultado fica em branco.
            return HistoriaDoAluguel.Vazia;
        }
    }

    /// <summary>O mês do tomador: resultado do mês e descobertos em aberto, tirados
    /// da história da pessoa.</summary>
    public TomadorDoMes VendasDescobertasDoMes(int ano, int mes, long? pessoaId = null) =>
        ApuracaoDoAluguel.DoMes(Historia(pessoaId), ano, mes);

    /// <summary>
    /// O doador no ano: as remunerações do ano e os avisos de empréstimos maiores que a
    /// posição na data.
    /// </summary>
    public DoadorDoAno DoadorNoAno(int ano, long? pessoaId = null)
    {
        try
        {
            var contratos = Contratos(pessoaId);
            var d = ApuracaoDoAluguel.Doador(contratos, Tickers(), ano);
            // Only contracts that produced a line for this year are checked against the position,
            // so loans outside the year raise no position warning.
            return d with
            {
                Avisos = d.Avisos
                    .Concat(AvisosDaPosicaoDoDoador(
                        contratos.Where(c => d.Linhas.Any(l => l.AluguelId == c.Id))))
                    .ToList(),
            };
        }
        catch (SqliteException)
        {
            // Without the rental tables, the year comes back with no lines, zero totals and no
            // warnings.
            return new DoadorDoAno(
                ano, Array.Empty<RemuneracaoDoDoador>(), 0m, 0m, 0m, Array.Empty<string>());
        }
    }

    /// <summary>
    /// Um empréstimo maior que a posição na data do início não pode ficar quieto: o doador
    /// só empresta ações que tem, e a diferença vira aviso.
    /// </summary>
    private IEnumerable<string> AvisosDaPosicaoDoDoador(
        IEnumerable<AluguelContrato> doadores)
    {
        var posicao = new PosicaoService(_conn);
        var tickers = Tickers();
        foreach (var c in doadores)
        {
            // The owner comes from the contract's account. It is null when the contract has no
            // account or the account has no holder, and that null is what reaches Posicao.
            var pessoa = c.ContaId is { } ci
                ? _conn.ExecuteScalar<long?>(
                    "SELECT pessoa_id FROM conta WHERE id=@c", new { c = ci })
                : null;
            decimal da;
            try
            {
                da = posicao.Posicao(c.AtivoId, c.DataInicio, pessoa).Quantidade;
            }
            catch (PosicaoInsuficienteException)
            {
                // A position that cannot be computed on the start date counts as zero, so the
                // warning then reports the whole loan as exceeding the holdings.
                da = 0m;
            }
            // The small tolerance keeps rounding dust in a fractional position from raising a
            // warning. With a loan of 100 and a position of 99.9999995, 99.9999995 + 0.000001 is
            // not below 100, so no warning is produced.
            if (da + 0.000001m < c.Quantidade)
            {
                yield return
                    $"«{(tickers.TryGetValue(c.AtivoId, out var t) ? t : "?")}»: o empréstimo de " +
                    $"{c.Quantidade.ToString("#,##0", Br)} ações em {Dia(c.DataInicio)} é maior " +
                    $"que a posição na data ({da.ToString("#,##0.####", Br)}). O doador empresta " +
                    $"ações que tem: confira as compras.";
            }
        }
    }

    // ═════════════════════════════════════════════════════════════════════
    //  OS DOIS LADOS
    // ═════════════════════════════════════════════════════════════════════

    private (Ativo? ativo, string? aviso) AcaoPara(string? ticker)
    {
        var tk =
            Ativo.TickerDoLotePadrao(ticker ?? "").ToUpperInvariant();
        if (!CodigoDeAcao.EhAcao(tk))
        {
            return (null, $"«{ticker}» não é o código de uma ação. Use as quatro letras e o número, como PETR4 ou BBAS3.");
        }
        var ativo = new AtivoRepository(_conn).PorTicker(tk);
        // An unknown ticker passes here with a null asset and is created at registration. A ticker
        // that exists under another class is refused.
        if (ativo is not null && ativo.Classe != "acao")
        {
            return (null, $"«{tk}» está cadastrado como {ativo.Classe.ToUpperInvariant()}, e o aluguel aqui é só de ações.");
        }
        return (ativo, null);
    }

    /// <summary>
    /// Registra um aluguel, do lado do doador (emprestou) ou do tomador (pegou emprestado).
    /// A posição do doador não muda; o tomador registra depois a venda a descoberto e a
    /// recompra.
    /// </summary>
    public RegistroDeAluguel RegistrarContrato(EntradaDeAluguel e)
    {
        var (ativo, aviso) = AcaoPara(e.Ticker);
        if (aviso is not null)
        {
            return new RegistroDeAluguel(false, aviso);
        }
        if (e.ContaId is null)
        {
            return new RegistroDeAluguel(false, "Escolha a conta da corretora do aluguel.");
        }
        if (!AluguelContrato.Lados.Contains(e.Lado))
        {
            return new RegistroDeAluguel(false, "Escolha o lado: doador (emprestou) ou tomador (pegou emprestado).");
        }
        // Rejects zero, negatives and fractions such as 10.5, because only whole shares are lent.
        if (e.Quantidade <= 0 || e.Quantidade != decimal.Truncate(e.Quantidade))
        {
            return new RegistroDeAluguel(false, "A quantidade é de ações inteiras, maior que zero.");
        }
        if (!DataCalendario.EhValida(e.InicioIso))
        {
            return new RegistroDeAluguel(false, "A data do início não vale. Use dd/mm/aaaa.");
        }
        if (e.FimIso is not null && !DataCalendario.EhValida(e.FimIso))
        {
            return new RegistroDeAluguel(false, "A data da devolução não vale. Use dd/mm/aaaa, ou deixe em branco.");
        }
        // Both dates have passed EhValida, and ISO dates of the same length sort chronologically
        // as plain strings, so an ordinal comparison is enough.
        if (e.FimIso is not null && string.CompareOrdinal(e.FimIso, e.InicioIso) < 0)
        {
            return new RegistroDeAluguel(false, "A devolução não pode ser antes do início.");
        }
        if (e.Taxa < 0 || e.RemuneracaoBruta < 0 || e.IrFonte < 0 || e.Custos < 0)
        {
            return new RegistroDeAluguel(false, "Os valores não podem ser negativos.");
        }
        // Keeps the net value, gross minus withheld IR, from going negative. For example, gross
        // 100 with IR 15 gives 85.
        if (e.Lado == "doador" && e.IrFonte > e.RemuneracaoBruta)
        {
            return new RegistroDeAluguel(false, "O IR retido não pode passar da remuneração bruta. Confira o informe.");
        }
        // O doador NÃO tem taxa paga nem emolumentos, e o TOMADOR não tem remuneração nem
        // IR retido: o lado errado é rejeitado, sem copiar um valor para o outro campo.
        if (e.Lado == "doador" && (e.Taxa != 0m || e.Custos != 0m))
        {
            return new RegistroDeAluguel(false,
                "A taxa paga e os emolumentos são do tomador. Para o doador, " +
                "informe a remuneração bruta e o IR retido do informe.");
        }
        if (e.Lado == "tomador" && (e.RemuneracaoBruta != 0m || e.IrFonte != 0m))
        {
            return new RegistroDeAluguel(false,
                "A remuneração e o IR retido são do doador. Para o tomador, " +
                "informe a taxa paga e os emolumentos.");
        }

        // Same normalisation as AcaoPara, so a newly created asset carries the ticker that was
        // looked up.
        var ticker = Ativo.TickerDoLotePadrao(e.Ticker).ToUpperInvariant();
        // The asset and the contract are created together. Disposing the transaction without a
        // commit rolls back a newly created asset if the contract insert fails.
        using var tx = _conn.BeginTransaction();
        ativo ??= new AtivoRepository(_conn)
            .Inserir(Ativo.Novo(ticker, "acao", "BRL"), tx);
        var agregado = _repo.Inserir(
            AluguelContrato.Novo(ativo.Id, e.ContaId, e.Lado,
                e.Quantidade, e.InicioIso, e.FimIso, e.Taxa, e.RemuneracaoBruta, e.IrFonte, e.Custos),
            tx);
        tx.Commit();

        var msg = e.Lado == "doador"
            ? $"Aluguel registrado: {e.Quantidade.ToString("#,##0", Br)} {ticker} emprestadas. " +
              "As ações continuam suas, e a posição não muda. A remuneração vai à " +
              "Tributação Exclusiva pelo líquido do informe."
            : $"Aluguel registrado: {e.Quantidade.ToString("#,##0", Br)} {ticker} tomadas. " +
              "Agora registre a venda a descoberto e, depois, a recompra.";

        // Runs after the commit. The contract is saved either way, and this only adds a note to
        // the message.
        if (_conn.ExecuteScalar<long>(
                "SELECT COUNT(*) FROM conta WHERE id=@id AND pessoa_id IS NULL",
                new { id = e.ContaId.Value }) > 0)
        {
            msg += " Atenção: esta conta não tem titular, então a apuração por pessoa não " +
                   "vê o aluguel. Informe o titular em Cadastros, Contas.";
        }
        return new RegistroDeAluguel(true, msg, agregado.Id);
    }

    /// <summary>
    /// A venda a descoberto, ou a recompra que a encerra.
    ///
    /// A venda não pode passar das ações tomadas no aluguel, e a recompra não pode passar
    /// da venda a descoberto em aberto até a data — o que passa é compra comum, de registro
    /// à parte.
    /// </summary>
    public RegistroDeAluguel RegistrarOperacao(EntradaDoTomador e)
    {
        // A database without the rental tables fails at the first query, so every step shares one
        // catch.
        try
        {
        var contrato = e.AluguelId is { } ai ? _repo.PorId(ai) : null;
        if (contrato is null || contrato.Lado != "tomador")
        {
            return new RegistroDeAluguel(false, "Escolha o aluguel em que você é o tomador.");
        }
        if (e.Tipo is not ("venda" or "compra"))
        {
            return new RegistroDeAluguel(false, "Escolha se é a venda a descoberto ou a recompra.");
        }
        if (!DataCalendario.EhValida(e.DataIso))
        {
            return new RegistroDeAluguel(false, "A data não vale. Use dd/mm/aaaa.");
        }
        // A trade before the start or after the return date cannot belong to this loan.
        if (string.CompareOrdinal(e.DataIso, contrato.DataInicio) < 0)
        {
            return new RegistroDeAluguel(false, $"A data é antes do início do aluguel ({Dia(contrato.DataInicio)}).");
        }
        if (contrato.DataFim is { } df && string.CompareOrdinal(e.DataIso, df) > 0)
        {
            return new RegistroDeAluguel(false, $"A data é depois da devolução do aluguel ({Dia(df)}).");
        }
        if (e.Quantidade <= 0 || e.Quantidade != decimal.Truncate(e.Quantidade))
        {
            return new RegistroDeAluguel(false, "A quantidade é de ações inteiras, maior que zero.");
        }
        if (e.Preco <= 0)
        {
            return new RegistroDeAluguel(false, "O preço precisa ser maior que zero.");
        }
        if (e.Custos < 0 || e.Irrf < 0)
        {
            return new RegistroDeAluguel(false, "Os custos e o IRRF não podem ser negativos.");
        }

        var feitas = _repo.Operacoes()
            .Where(o => o.AluguelId == contrato.Id)
            .Select(o => o.Operacao)
            .ToList();
        // The sales cap ignores dates and buybacks, so the sum of all sales on the contract never
        // passes the borrowed quantity. With 100 borrowed and 60 already sold, a new sale of 50 is
        // rejected.
        if (e.Tipo == "venda"
            && feitas.Where(o => o.Tipo == "venda").Sum(o => o.Quantidade) + e.Quantidade
               > contrato.Quantidade)
        {
            return new RegistroDeAluguel(false,
                $"A venda passa das {contrato.Quantidade.ToString("#,##0", Br)} ações " +
                "tomadas neste aluguel.");
        }
        if (e.Tipo == "compra")
        {
            // The open short counts every operation up to and including this date. Example: sell
            // 100, then buy back 40, then a buyback of 70 on a later day leaves 60 open, so the 70
            // is rejected.
            var ate = feitas.Where(o => string.CompareOrdinal(o.Data, e.DataIso) <= 0).ToList();
            var aberto = ate.Where(o => o.Tipo == "venda").Sum(o => o.Quantidade)
                       - ate.Where(o => o.Tipo == "compra").Sum(o => o.Quantidade);
            if (e.Quantidade > aberto)
            {
                return new RegistroDeAluguel(false,
                    $"Até esta data, a venda a descoberto em aberto é de " +
                    $"{aberto.ToString("#,##0", Br)} ações: a recompra não pode passar disso. " +
                    "O que passa é compra comum, em Operações.");
            }
        }

        // The insert and the link share one transaction, so a failed link leaves no stray short
        // sale counted in the position as an ordinary trade.
        using var tx = _conn.BeginTransaction();
        var op = new OperacaoRepository(_conn).Inserir(
            Operacao.Nova(contrato.AtivoId, e.Tipo, e.DataIso, e.Quantidade, e.Preco,
                e.Custos, contrato.ContaId, null, e.Irrf),
            tx);
        _repo.Marcar(op.Id, contrato.Id, tx);
        tx.Commit();
        return new RegistroDeAluguel(true,
            e.Tipo == "venda"
                ? $"Venda a descoberto registrada em {Dia(e.DataIso)}. Ela não entra na " +
                  "posição: o resultado nasce na recompra."
                : $"Recompra registrada em {Dia(e.DataIso)}. O resultado da venda a " +
                  "descoberto entra na apuração deste mês.",
            op.Id);
        }
        catch (SqliteException)
        {
            return new RegistroDeAluguel(false, "A base ainda não tem o aluguel de ações. Atualize o BRABELIX.");
        }
    }

    /// <summary>
    /// Liga uma operação de compra ou venda já registrada a um aluguel do tomador:
    /// a partir daí ela sai da posição e alimenta o resultado do aluguel.
    ///
    /// Só vale para o tomador, na mesma conta e do mesmo ativo, e a operação não pode já
    /// estar ligada a outro aluguel.
    /// </summary>
    public RegistroDeAluguel Vincular(long operacaoId, long aluguelId)
    {
        try
        {
        var contrato = _repo.PorId(aluguelId);
        if (contrato is null || contrato.Lado != "tomador")
        {
            return new RegistroDeAluguel(false, "Escolha o aluguel em que você é o tomador.");
        }
        var op = new OperacaoRepository(_conn).PorId(operacaoId);
        if (op is null)
        {
            return new RegistroDeAluguel(false, "A operação não existe mais.");
        }
        // A link across assets or accounts would move shares out of a position that the contract
        // never touched.
        bool trilho = op.AtivoId == contrato.AtivoId
            && op.ContaId == contrato.ContaId;
        if (!trilho)
        {
            return new RegistroDeAluguel(false, "A operação é de outra ação ou de outra conta que a do aluguel.");
        }
        // Reads the column directly, so a link to any contract, even a contract from another
        // account, blocks a second link.
        long? ligadoA = _conn.ExecuteScalar<long?>(
            "SELECT aluguel_id FROM operacao WHERE id=@id", new { id = operacaoId });
        if (ligadoA is not null)
        {
            return new RegistroDeAluguel(false, "A operação já está marcada com um aluguel.");
        }
        _repo.Marcar(operacaoId, aluguelId);
        return new RegistroDeAluguel(true,
            "Operação marcada como do aluguel: ela sai da posição, e o resultado nasce na " +
            "recompra.", operacaoId);
        }
        catch (SqliteException)
        {
            return new RegistroDeAluguel(false, "A base ainda não tem o aluguel de ações. Atualize o BRABELIX.");
        }
    }

    /// <summary>
    /// Solta uma operação do aluguel: ela volta a contar na posição e a ser operação comum,
    /// como era antes do vínculo.
    /// </summary>
    public int Desvincular(long operacaoId)
    {
        try
        {
            // Returns the rows changed, so 0 means the operation does not exist or the tables are
            // missing.
            return _repo.Marcar(operacaoId, null);
        }
        catch (SqliteException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Apaga uma operação presa a um aluguel: a venda a descoberto ou a recompra errada
    /// ou duplicada.
    /// </summary>
    public int RemoverOperacao(long operacaoId)
    {
        try
        {
            // The aluguel_id condition limits this to linked operations. An ordinary trade with
            // this id is not deleted, and the call returns 0.
            return _conn.Execute(
                "DELETE FROM operacao WHERE id=@id AND aluguel_id IS NOT NULL",
                new { id = operacaoId });
        }
        catch (SqliteException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Apaga um aluguel de qualquer lado. Enquanto houver venda a descoberto ou recompra
    /// ligada a ele, o aluguel não sai: essas operações são apagadas antes.
    /// </summary>
    public RegistroDeAluguel RemoverContrato(long aluguelId)
    {
        try
        {
            // Linked operations must go first. Otherwise they would point to a contract that no
            // longer exists.
            long amarradas = _conn.ExecuteScalar<long>(
                "SELECT COUNT(*) FROM operacao WHERE aluguel_id=@a",
                new { a = aluguelId });
            if (amarradas > 0)
            {
                return new RegistroDeAluguel(false,
                    "Este aluguel tem a venda a descoberto ou a recompra registradas. " +
                    "Apague antes essas operações.");
            }
            var feitas = _repo.Remover(aluguelId);
            // Zero rows removed means another screen already deleted the contract.
            return feitas > 0
                ? new RegistroDeAluguel(true, "Aluguel apagado.", aluguelId)
                : new RegistroDeAluguel(false,
                    "Este aluguel já não existia: a lista estava desatualizada.");
        }
        catch (SqliteException)
        {
            return new RegistroDeAluguel(false, "A base ainda não tem o aluguel de ações. Atualize o BRABELIX.");
        }
    }

    // ═════════════════════════════════════════════════════════════════════
    //  A LISTA (TELA)
    // ═════════════════════════════════════════════════════════════════════

    public IReadOnlyList<AluguelNaLista> Lista(long? contaId = null)
    {
        try
        {
            var tickers = Tickers();
            var contas = new ContaRepository(_conn).Listar()
                .ToDictionary(c => c.Id, c => c.Nome.Trim());
            // Number of linked operations per contract. Contracts with none get 0 through
            // GetValueOrDefault.
            var ops = _repo.Operacoes().GroupBy(o => o.AluguelId)
                .ToDictionary(g => g.Key, g => g.Count());
            // Newest start first by ordinal comparison of ISO dates, with the higher id first on
            // the same day.
            return _repo.Todos()
                .Where(k => !contaId.HasValue || k.ContaId == contaId)
                .OrderByDescending(k => k.DataInicio, StringComparer.Ordinal)
                .ThenByDescending(k => k.Id)
                .Select(k => new AluguelNaLista(
                    k.Id,
                    tickers.TryGetValue(k.AtivoId, out var tk) ? tk : "?",
                    k.ContaId,
                    k.ContaId is { } ci && contas.TryGetValue(ci, out var cn) ? cn : "sem conta",
                    k.Lado, k.Quantidade, k.DataInicio, k.DataFim,
                    k.Taxa, k.RemuneracaoBruta, k.IrFonte, k.Liquido, k.Custos,
                    ops.GetValueOrDefault(k.Id)))
                .ToList();
        }
        catch (SqliteException)
        {
            return Array.Empty<AluguelNaLista>();
        }
    }

    /// <summary>
    /// As vendas a descoberto e recompras ligadas a aluguéis, da mais recente para a
    /// mais antiga.
    /// </summary>
    public IReadOnlyList<OperacaoDoTomadorNaLista> OperacoesDoTomador(long? contaId = null)
    {
        try
        {
            var tickers = Tickers();
            var contas = new ContaRepository(_conn).Listar()
                .ToDictionary(c => c.Id, c => c.Nome.Trim());
            return _repo.Operacoes()
                .Where(o => !contaId.HasValue || o.Operacao.ContaId == contaId)
                .OrderByDescending(o => o.Operacao.Data, StringComparer.Ordinal)
                .ThenByDescending(o => o.Operacao.Id)
                .Select(o => new OperacaoDoTomadorNaLista(
                    o.Operacao.Id,
                    o.AluguelId,
                    o.Operacao.Data,
                    tickers.TryGetValue(o.Operacao.AtivoId, out var tk) ? tk : "?",
                    o.Operacao.ContaId is { } ci && contas.TryGetValue(ci, out var cn) ? cn : "sem conta",
                    o.Operacao.Tipo, o.Operacao.Quantidade,
                    o.Operacao.PrecoUnitario, o.Operacao.Custos, o.Operacao.Irrf))
                .ToList();
        }
        catch (SqliteException)
        {
            return Array.Empty<OperacaoDoTomadorNaLista>();
        }
    }

    // ═════════════════════════════════════════════════════════════════════
    //  OS TOTAIS NOS CARTÕES
    // ═════════════════════════════════════════════════════════════════════

    public ResumoDoAluguel Resumo(long? contaId, string hojeIso)
    {
        // The year comes from the first four characters. NumberStyles.None refuses signs and
        // spaces, and an unreadable prefix gives 0, whose "0000-" prefix filters the results.
        int ano = hojeIso.Length >= 4
                  && int.TryParse(hojeIso[..4], NumberStyles.None, CultureInfo.InvariantCulture, out var a)
            ? a
            : 0;
        // The history and the lender year cover every person. The account filter is applied
        // afterwards, to the results, the open shorts and the lines.
        var historia = Historia(hojeIso: hojeIso);
        var resultados = historia.Resultados
            .Where(r => (!contaId.HasValue || r.ContaId == contaId)
                        && r.Data.StartsWith($"{ano:D4}-", StringComparison.Ordinal))
            .OrderByDescending(r => r.Data, StringComparer.Ordinal)
            .ToList();
        var doador = DoadorNoAno(ano);
        var linhas = doador.Linhas
            .Where(l => !contaId.HasValue || l.ContaId == contaId)
            .ToList();
        return new ResumoDoAluguel(
            Lista(contaId: contaId).Count,
            historia.EmAberto.Count(x => !contaId.HasValue || x.ContaId == contaId),
            ano,
            resultados.Sum(r => r.Resultado),
            linhas.Sum(l => l.Liquido),
            resultados,
            linhas,
            historia.Avisos.Concat(doador.Avisos).ToList());
    }
}
