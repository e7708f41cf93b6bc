using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>
/// A apuração dos contratos a termo (ações) da pessoa: registra, lista e apaga os contratos, e monta a história, o mês e o resumo do ano
/// a partir da apuração dos termos.
/// </summary>
public sealed class TermoService
{
    private readonly SqliteConnection _conn;
    private readonly TermoRepository _repo;

    public TermoService(SqliteConnection conn)
    {
        _conn   = conn;
        _repo   = new TermoRepository(conn);
    }

    /// <summary>
    /// The map is rebuilt from the repository on each call.
    /// </summary>
    private Dictionary<long, string> Tickers() =>
        new AtivoRepository(_conn).Listar().ToDictionary(a => a.Id, a => a.Ticker);

    // ------------------------------------------------------------------ a apuração

    /// <summary>A história inteira dos termos de uma pessoa, ou de todos, no que o programa sabe hoje.</summary>
    public HistoriaDoTermo Historia(long? pessoaId = null)
    {
        try
        {
            var termos = pessoaId is { } p ? _repo.DaPessoa(p) : _repo.Todos();
            // With no contracts, the history returns before the tickers are loaded.
            if (termos.Count == 0) return HistoriaDoTermo.Vazia;

            var posicao = new PosicaoService(_conn);
            var h = ApuracaoDoTermo.Refazer(termos, Tickers(),
                t =>
                {
                    if (t.OperacaoId is not { } op) return null;
                    try
                    {
                        // The position is taken without the contract's own settlement operation,
                        // so the average price is the one before that operation. An empty or
                        // insufficient position yields null instead of an exception.
                        var pm = posicao.Posicao(t.AtivoId, t.DataLiquidacao, pessoaId, antesDe: (t.DataLiquidacao, op));
                        return pm.Quantidade > 0 ? pm.PrecoMedio : (decimal?)null;
                    }
                    catch (PosicaoInsuficienteException)
                    {
                        return null;
                    }
                });

            // The date warnings come after the ones from the calculation, and only warnings are
            // added here.
            return h with { Avisos = [.. h.Avisos, .. AvisosDaData(termos)] };
        }
        catch (SqliteException)
        {
            return HistoriaDoTermo.Vazia;
        }
    }

    private IEnumerable<string> AvisosDaData(IReadOnlyList<TermoContrato> termos)
    {
        var tickers = Tickers();
        foreach (var t in termos.Where(x => x.GeraCompra))
        {
            // "IS" also matches a contract without an account, where "=" would never match null.
            // Both bounds are strict, so sales on the contract day or the settlement day are not
            // counted.
            var vendeu = _conn.ExecuteScalar<long>(
                "SELECT COUNT(*) FROM operacao WHERE ativo_id=@a AND conta_id IS @c AND tipo='venda' AND data>@de AND data<@ate",
                new { a = t.AtivoId, c = t.ContaId, de = t.DataContratacao, ate = t.DataLiquidacao });
            if (vendeu == 0) continue;

            var ativo = tickers.TryGetValue(t.AtivoId, out var s) ? s : "?";
            yield return $"«{ativo}»: houve venda entre a contratação ({Dia(t.DataContratacao)}) e a " +
                         $"liquidação ({Dia(t.DataLiquidacao)}) do termo. As ações do termo entram na posição na data da liquidação (a norma não diz a " +
                         "data de aquisição; critério conservador, IN RFB 1.585/2015, art. 62, § 1º), então essa venda saiu do preço médio de antes. Confira.";
        }
    }

    /// <summary>
    /// "yyyy-mm-dd..." becomes "dd/mm/yyyy". Anything shorter than ten characters is shown
    /// unchanged.
    /// </summary>
    private static string Dia(string iso) => iso.Length >= 10 ? $"{iso[8..10]}/{iso[5..7]}/{iso[..4]}" : iso;

    /// <summary>Os termos que liquidaram no mês, com o DARF do mês e as retenções de IRRF dele.</summary>
    public TermoDoMes DoMes(int ano, int mes, long? pessoaId = null) => DoMes(Historia(pessoaId), ano, mes);

    /// <summary>O mês sai de uma história já montada, para funcionar igual em papel novo (onde o banco está vazio) e antigo.</summary>
    public static TermoDoMes DoMes(HistoriaDoTermo h, int ano, int mes)
    {
        // The month is empty only when all four lists are empty. Otherwise the month keeps the
        // warnings and settlement operations even if nothing settled in it.
        if (h.Resultados.Count == 0 && h.Retencoes.Count == 0
            && h.OperacoesDaLiquidacao.Count == 0 && h.Avisos.Count == 0) return TermoDoMes.Vazio;

        var prefixo    = $"{ano:D4}-{mes:D2}";
        var resultados = h.Resultados.Where(r => r.Data.StartsWith(prefixo, StringComparison.Ordinal)).ToList();
        return new TermoDoMes(
            resultados.Sum(r => r.Resultado),
            resultados.Sum(r => r.VolumeTributado),
            resultados.Sum(r => r.VolumeNoLimite),
            h.Retencoes.Where(r => r.Data.StartsWith(prefixo, StringComparison.Ordinal)).Sum(r => r.Valor),
            resultados, h.OperacoesDaLiquidacao, h.Avisos,
            resultados.Select(l => l.Frase + ".").ToList());
    }

    // ------------------------------------------------------------------ o que o usuário escreve

    public RegistroDeTermo Registrar(EntradaDeTermo e)
    {
        // O ticker que chega já vem em maiúsculas do formulário; recebê-lo assim também tolera o que vier de fora da interface
        // sem o mesmo termo entrar no banco como dois ativos, um com letras minúsculas.
        var ticker = Ativo.TickerDoLotePadrao(e.Ticker ?? "").ToUpperInvariant();
        if (!CodigoDeAcao.EhAcao(ticker))
            return new RegistroDeTermo(false, $"«{e.Ticker}» não é o código de uma ação. Use as quatro letras e o número, como ITUB4 ou PETR4.");
        if (e.ContaId is null)
            return new RegistroDeTermo(false, "Escolha a conta da corretora do termo.");
        if (!TermoContrato.Lados.Contains(e.Lado))
            return new RegistroDeTermo(false, "Escolha o lado: comprador, vendedor com as ações ou vendedor sem as ações.");
        // Whole shares only: 100.5 is rejected, and so are 0 and negatives.
        if (e.Quantidade <= 0 || e.Quantidade != decimal.Truncate(e.Quantidade))
            return new RegistroDeTermo(false, "A quantidade é de ações inteiras, maior que zero.");
        if (e.PrecoTermo <= 0) return new RegistroDeTermo(false, "O preço a termo precisa ser maior que zero.");
        if (!DataCalendario.EhValida(e.ContratacaoIso)) return new RegistroDeTermo(false, "A data da contratação não vale. Use dd/mm/aaaa.");
        if (!DataCalendario.EhValida(e.LiquidacaoIso)) return new RegistroDeTermo(false, "A data da liquidação não vale. Use dd/mm/aaaa.");
        // Ordinal comparison works on ISO dates. Settlement on the contract day itself is allowed.
        if (string.CompareOrdinal(e.LiquidacaoIso, e.ContratacaoIso) < 0)
            return new RegistroDeTermo(false, "A liquidação não pode ser antes da contratação.");
        if (e.PrecoVista is { } v0 && v0 <= 0)
            return new RegistroDeTermo(false, "O preço à vista precisa ser maior que zero.");
        if (e.Custos < 0 || e.Irrf < 0)
            return new RegistroDeTermo(false, "Os custos e o IRRF não podem ser negativos.");

        // A conjugated contract does not need the spot price even as an uncovered seller. The rule
        // on the next check applies to it as well.
        if (!e.Conjugada && e.Lado == "vendedor_descoberto" && e.PrecoVista is null)
            return new RegistroDeTermo(false, "Quem vende a termo sem as ações compra à vista para liquidar: informe o preço dessa compra (IN RFB 1.585/2015, art. 62, II).");
        if (e.Lado == "vendedor_coberto" && e.PrecoVista is not null)
            return new RegistroDeTermo(false, "Quem vende a termo com as ações entrega as que tem: o preço à vista fica em branco (o custo é o médio da posição; IN RFB 1.585/2015, art. 62, III).");

        var ar = new AtivoRepository(_conn);
        var ativoExistente = ar.PorTicker(ticker);
        if (ativoExistente is not null && ativoExistente.Classe != "acao")
            return new RegistroDeTermo(false, $"«{ticker}» está cadastrado como {ativoExistente.Classe.ToUpperInvariant()}, e o termo aqui é só de ações.");

        // The owner can be null. The warning at the end of the method depends on it.
        var pessoaId = _conn.ExecuteScalar<long?>("SELECT pessoa_id FROM conta WHERE id=@id", new { id = e.ContaId.Value });

        // Quem vende a termo com as ações precisa ter as ações: sai da posição na liquidação, e ela pode ser menor que a do termo.
        // Sem essa conferência a posição cai abaixo de zero e os relatórios passam a mostrar números que não bateram jamais.
        if (!e.Conjugada && e.Lado == "vendedor_coberto")
        {
            var naConta = 0m;
            if (ativoExistente is not null)
                try { naConta = new PosicaoService(_conn).Posicao(ativoExistente.Id, e.LiquidacaoIso, pessoaId).Quantidade; }
                catch (PosicaoInsuficienteException) { naConta = 0; }
            // The small tolerance keeps a fractional position that equals the quantity after
            // rounding from being rejected. A new ticker has no position, so a covered sale of it
            // is always refused.
            if (naConta + 0.000001m < e.Quantidade)
                return new RegistroDeTermo(false,
                    $"Na data da liquidação a posição de {ticker} é de {naConta.ToString("#,##0.####", Br)} ações, menos que as {e.Quantidade.ToString("#,##0", Br)} " +
                    "do termo. Se vendeu sem ter as ações, escolha vendedor sem as ações.");
        }

        // All validation and the position check happen before the transaction. The asset, the
        // contract, the operation and the link are written together or not at all.
        using var tx = _conn.BeginTransaction();

        // O ativo é criado na própria transação: se o registro do termo falhar depois, a tela só anuncia sucesso quando este retorno
        // vem verdadeiro, então o ativo não pode ficar gravado por fora do que o aviso diz ao usuário.
        ativoExistente ??= ar.Inserir(Ativo.Novo(ticker, "acao", "BRL", null), tx);

        var termo = _repo.Inserir(TermoContrato.Novo(ativoExistente.Id, e.ContaId.Value, e.Lado, e.Quantidade,
            e.PrecoTermo, e.ContratacaoIso, e.LiquidacaoIso, e.PrecoVista, e.Custos, e.Irrf, e.Conjugada), tx);

        // A operação da liquidação nasce aqui, na mesma transação do contrato, e fica ligada a ele.
        if (termo.GeraCompra || termo.GeraVenda)
        {
            Operacao op = termo.GeraCompra ? ApuracaoDoTermo.CompraDaLiquidacao(termo) : ApuracaoDoTermo.VendaDaLiquidacao(termo);
            var inserida = new OperacaoRepository(_conn).Inserir(op, tx);
            _repo.LigarOperacao(termo.Id, inserida.Id, tx);
            // The returned contract carries the operation id, so the caller does not need to
            // reload it.
            termo = termo with { OperacaoId = inserida.Id };
        }

        tx.Commit();

        var dia = Dia(e.LiquidacaoIso);
        var msg = e.Conjugada
            ? "Termo registrado como operação conjugada de financiamento: é renda fixa (IN RFB 1.585/2015, art. 47, I) e fica fora da apuração da renda variável."
            : e.Lado switch
            {
                "comprador" => e.PrecoVista is not null
                    ? $"Termo registrado: a compra a termo e a venda à vista na liquidação de {dia}. O resultado entra na apuração do mês da liquidação."
                    : $"Termo registrado: as ações entram na posição em {dia}, pelo preço a termo mais os custos. Confira em Operações.",
                "vendedor_coberto" => $"Termo registrado: as ações saem da posição em {dia}, e o resultado entra na apuração do mês da liquidação.",
                _                  => $"Termo registrado: a venda a termo sem as ações, liquidada em {dia}. O resultado entra na apuração do mês da liquidação.",
            };
        if (pessoaId is null)
            msg += " Atenção: esta conta não tem titular, então a apuração por pessoa não vê o termo. Informe o titular em Cadastros, Contas.";
        return new RegistroDeTermo(true, msg, termo);
    }

    /// <summary>
    /// Apaga o contrato com a operação que a liquidação tinha gerado.
    /// </summary>
    public int Remover(long termoId)
    {
        try
        {
            using var tx = _conn.BeginTransaction();
            var termo = _repo.PorId(termoId, tx);
            // A missing contract returns 0 and writes nothing.
            if (termo is null) { tx.Rollback(); return 0; }
            // The count is the contract's rows only. The deleted operation is not added to it.
            var linhas = _repo.Remover(termoId, tx);
            if (termo.OperacaoId is { } op)
                _conn.Execute("DELETE FROM operacao WHERE id=@op", new { op }, transaction: tx);
            tx.Commit();
            return linhas;
        }
        catch (SqliteException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Quem vende a termo sem as ações compra à vista para liquidar, e essa compra dá preço médio e pode não chegar à venda: então a
    /// liquidação entrou na posição, e apagar o contrato sem conferir deixa uma venda de depois em uma conta que não comprou o que vendeu.
    /// Refaz a posição como ficaria sem a compra e, se aparecer a venda sem compra, não remove nada e diz por quê.
    /// </summary>
    public RegistroDeTermo RemoverConferindo(long termoId)
    {
        var t = _repo.PorId(termoId);
        if (t is null) return new RegistroDeTermo(false, "Este contrato já não existia: a lista estava desatualizada.");

        var posicao = new PosicaoService(_conn);
        long? pessoaId = null;
        if (t.ContaId is { } c)
            pessoaId = _conn.ExecuteScalar<long?>("SELECT pessoa_id FROM conta WHERE id=@c", new { c });
        // An account with no owner is checked only against the whole base.
        long?[] cortes = pessoaId is null ? [null] : [null, pessoaId];

        // Any DomainException from the position at a far-future date counts as "does not close".
        // The check runs for the whole base (null) and, when the account has an owner, also for
        // that person.
        bool NaoFecha() { foreach (var p in cortes) try { posicao.Posicao(t.AtivoId, "9999-12-31", p); } catch (DomainException) { return true; } return false; }
        // The state is captured before deleting, inside the same service, so the comparison uses
        // the same position rules.
        var antes = NaoFecha();

        return Atomico.ExecutarSe(_conn, "remover_termo", () =>
        {
            _repo.Remover(termoId);
            if (t.OperacaoId is { } op) _conn.Execute("DELETE FROM operacao WHERE id=@op", new { op });
            // If the position already failed to close before the removal, the removal goes ahead.
            // Only a removal that newly breaks the position returns false, and that false is the
            // signal that refuses the deletion.
            return antes || !NaoFecha();
        })
            ? new RegistroDeTermo(true, "Contrato apagado, com a operação que a liquidação tinha gerado.", t)
            : new RegistroDeTermo(false, "Nada foi apagado: a compra deste contrato sustenta uma venda de depois, que ficaria sem compra. Ajuste primeiro essa venda em Operações.", t);
    }

    /// <summary>Os contratos do banco, do mais novo para o mais antigo, com o ticker, a conta e a frase de cada um.</summary>
    public IReadOnlyList<TermoNaLista> Lista(long? contaId = null)
    {
        try
        {
            var tickers = Tickers();
            var contas = new ContaRepository(_conn).Listar().ToDictionary(c => c.Id, c => c.Nome.Trim());
            return _repo.Todos()
                .Where(t => contaId is null || t.ContaId == contaId)
                .OrderByDescending(t => t.DataLiquidacao, StringComparer.Ordinal)   // a data já vem no formato que ordena como texto, de qualquer idioma
                .ThenByDescending(t => t.Id)
                .Select(t => new TermoNaLista(t.Id,
                    tickers.TryGetValue(t.AtivoId, out var tk) ? tk : "?",
                    t.ContaId,
                    t.ContaId is { } cId && contas.TryGetValue(cId, out var nome) ? nome : "sem conta",
                    t.Lado, t.Quantidade, t.PrecoTermo, t.DataContratacao, t.DataLiquidacao, t.PrecoVista, t.Custos, t.Irrf, t.Conjugada))
                .ToList();
        }
        catch (SqliteException)
        {
            return [];
        }
    }

    /// <summary>Resumo do ano calendário: quantos contratos há, quantos liquidam depois de hoje e o lucro do que liquidou no ano.</summary>
    public ResumoDoTermo Resumo(long? contaId, string hojeIso)
    {
        // The history covers all people. The account filter applies only to the list and to the
        // results, while the entries and warnings stay unfiltered.
        var h    = Historia();
        // NumberStyles.None rejects signs and spaces. An unreadable date gives year 0, whose
        // "0000-" prefix matches no result.
        var ano  = hojeIso.Length >= 4 && int.TryParse(hojeIso[..4], NumberStyles.None, CultureInfo.InvariantCulture, out var a) ? a : 0;
        var lista = Lista(contaId);
        var resultados = h.Resultados
            .Where(r => (contaId is null || r.ContaId == contaId) && r.Data.StartsWith($"{ano:D4}-", StringComparison.Ordinal))
            .OrderByDescending(r => r.Data, StringComparer.Ordinal)
            .ToList();
        // Only contracts settling strictly after today count as pending. One settling today does
        // not.
        return new ResumoDoTermo(lista.Count, lista.Count(t => string.CompareOrdinal(t.Liquidacao, hojeIso) > 0),
            ano, resultados.Sum(r => r.Resultado), resultados, h.Entradas, h.Avisos);
    }

    private static readonly CultureInfo Br = new("pt-BR");
}
