using System.Globalization;
using Dapper;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// Exclui uma conta junto com o que a prende na base. Transferências são lançamentos de dois lados
/// com a mesma <c>transferencia_id</c>, e compras parceladas têm lançamentos ligados pela
/// <c>compra_parcelada_id</c>; por isso a exclusão usa os caminhos que já existem para elas:
/// <see cref="TransferenciaRepository.Excluir"/> para cada par e
/// <see cref="CompraParceladaRepository.ExcluirEmBloco"/> para cada compra. Depois os lançamentos
/// restantes saem um a um, a agenda é desfeita e a conta sai por <see cref="ContaRepository.Excluir"/>.
/// <see cref="Medir"/> diz antes o que vai sair e, quando há, o que impede a exclusão.
/// </summary>
public sealed class ExclusaoDeContaJunto
{
    static readonly CultureInfo Br = new("pt-BR");

    readonly SqliteConnection _conn;
    public ExclusaoDeContaJunto(SqliteConnection conn) => _conn = conn;

    sealed record LinhaDaConta(long Id, string Data, string Valor, string? Descricao,
        long? CategoriaId, long? TransferenciaId, long? ParcelaId, long? CompraParceladaId);

    // Os dois lados de uma transferência compartilham transferencia_id; para remover uma inteira,
    // têm de ir as duas pernas, a da conta escolhida e a da outra.
    const string SqlDasLinhasQueSaem =
        "SELECT id FROM lancamento WHERE conta_id=@contaId " +
        "UNION SELECT l2.id FROM lancamento l1 " +
        "JOIN lancamento l2 ON l2.transferencia_id = l1.transferencia_id WHERE l1.conta_id=@contaId";

    /// <summary>A conta da última chamada a <see cref="Medir"/>; é o <c>@contaId</c> que
    /// <see cref="Conta"/> passa às consultas por <see cref="SqlDasLinhasQueSaem"/>.</summary>
    long _contaMedida;

    IReadOnlyList<LinhaDaConta> Linhas(long contaId) =>
        _conn.Query<LinhaDaConta>(
            "SELECT id AS Id, data AS Data, valor AS Valor, descricao AS Descricao, categoria_id AS CategoriaId, " +
            "transferencia_id AS TransferenciaId, parcela_id AS ParcelaId, compra_parcelada_id AS CompraParceladaId " +
            "FROM lancamento WHERE conta_id=@contaId ORDER BY data, id",
            new { contaId }).AsList();

    long? CategoriaDoSaldoInicial() =>
        _conn.ExecuteScalar<long?>("SELECT id FROM categoria WHERE codigo=@c", new { c = "V2-11-05-02" });

    static string DataTela(string iso)
    {
        // Shorter or null input comes back unchanged. For "2024-03-15" the result is "15/03/2024".
        if (iso == null || iso.Length < 10) return iso!;
        return $"{iso.Substring(8, 2)}/{iso.Substring(5, 2)}/{iso.Substring(0, 4)}";
    }

    /// <summary>
    /// The stored value uses an invariant decimal point; "1234.5" shows as "R$ 1.234,50".
    /// </summary>
    static string Reais(string valor) =>
        "R$ " + decimal.Parse(valor, CultureInfo.InvariantCulture).ToString("N2", Br);

    /// <summary>Mede o que sairia com a conta: quantos lançamentos, quantos compromissos da agenda,
    /// a lista dos lançamentos quando são poucos, e o motivo que impede a exclusão, se houver.</summary>
    public OQuePrendeAConta Medir(long contaId)
    {
        _contaMedida = contaId;
        var linhas = Linhas(contaId);
        int lancamentos = linhas.Count;
        // A recurrence that already has a scheduled item of the same group is not counted twice.
        int compromissos = (int)_conn.ExecuteScalar<long>(
            // Conta os previstos da conta e, além deles, cada recorrência dela que ainda não tem
            // previsto do mesmo grupo.
            "SELECT (SELECT count(*) FROM previsto WHERE conta_id=@contaId)" +
            " + (SELECT count(*) FROM recorrencia r WHERE r.conta_id=@contaId" +
                " AND NOT EXISTS (SELECT 1 FROM previsto p WHERE p.conta_id=@contaId AND p.grupo = r.grupo))",
            new { contaId });
        // Com poucos lançamentos, a lista diz quais são; o saldo inicial, que mora numa categoria
        // do sistema, aparece pelo nome.
        var prende = new List<string>();
        // The list is filled only for one to three entries; with none or more than three it stays
        // empty and the counts speak alone.
        if (lancamentos is > 0 and <= 3)
        {
            long? saldoInicial = CategoriaDoSaldoInicial();
            foreach (var l in linhas)
                prende.Add(saldoInicial is not null && l.CategoriaId == saldoInicial
                    ? "o saldo inicial de " + DataTela(l.Data) + ", " + Reais(l.Valor)
                    : $"«{(string.IsNullOrWhiteSpace(l.Descricao) ? "sem descrição" : l.Descricao!.Trim())}» de {DataTela(l.Data)}, {Reais(l.Valor)}");
        }
        string? impedimento = null;
        // The checks run in a fixed order and only the first reason found is reported, even when
        // several apply.
        if (linhas.Any(l => l.ParcelaId is not null))
            impedimento = "um pagamento de parcela de financiamento mora nela, e ele se desfaz inteiro na tela do bem ou do financiamento";
        else if (_conn.ExecuteScalar<long>(
            "SELECT count(*) FROM previsto WHERE conta_id=@contaId AND (parcela_id IS NOT NULL OR darf_id IS NOT NULL)",
            new { contaId }) > 0)
            impedimento = "a agenda dela tem parcela de financiamento ou DARF, que se desfaz na tela do contrato ou do DARF";
        else if (_conn.ExecuteScalar<long>("SELECT count(*) FROM conta WHERE sucede_conta_id=@contaId", new { contaId }) > 0)
            impedimento = "outra conta nasceu dela pela troca de titular, e o histórico das duas fica ligado";
        else if (Conta(SqlDasLinhasQueSaem, "parcela") > 0)
            impedimento = "uma parcela de financiamento foi conferida com um lançamento dela, e a conferência se desfaz na tela do bem ou do financiamento";
        else if (Conta(SqlDasLinhasQueSaem, "doacao") > 0)
            impedimento = "uma doação registrada aponta para um lançamento dela, e o vínculo se desfaz na tela da doação";
        return new OQuePrendeAConta(lancamentos, compromissos, prende, impedimento);
    }

    /// <summary>Linhas de <paramref name="tabela"/> presas aos lançamentos dela, direta ou pela outra
    /// perna. Tabela sem a coluna <c>lancamento_id</c> devolve 0.</summary>
    long Conta(string linhas, string tabela)
    {
        if (_conn.ExecuteScalar<long>(
            "SELECT count(*) FROM pragma_table_info(@tabela) WHERE name='lancamento_id'",
            new { tabela }) == 0) return 0;
        return _conn.ExecuteScalar<long>(
            $"SELECT count(*) FROM \"{tabela}\" WHERE lancamento_id IN ({linhas})", new { contaId = _contaMedida });
    }

    /// <summary>Remove a conta, os lançamentos dela e o que cada um traz consigo (etiquetas, os dois
    /// lados das transferências que a tocam, as compras parceladas que aterrissaram nela), e as
    /// recorrências e previstos da agenda. Cada transferência e cada compra parcelada sai na sua
    /// própria transação; o resto sai numa transação só. Se algo falha depois que alguma delas já
    /// saiu, a mensagem diz quantas.</summary>
    public (int Lancamentos, int Compromissos) Excluir(long contaId)
    {
        // Measuring again here, rather than trusting an earlier call, means a link added since the
        // screen showed the counts still stops the deletion before anything is removed.
        OQuePrendeAConta medida = Medir(contaId);
        if (medida.Impedimento is { } motivo)
            throw new InvalidOperationException("Nada foi excluído: " + motivo + ".");
        var linhas = Linhas(contaId);
        var lanc = new LancamentoRepository(_conn);
        var transf = new TransferenciaRepository(_conn);
        var compras = new CompraParceladaRepository(_conn);
        int resolvidas = 0;
        try
        {
            // Each transfer id is handled once even when both legs sit in this account; the tags
            // of both legs go first, since the repository removes the pair.
            foreach (var tid in linhas.Where(l => l.TransferenciaId is not null).Select(l => l.TransferenciaId!.Value).Distinct())
            {
                Atomico.Executar(_conn, "excluir_conta_etiquetas_do_par", () => _conn.Execute(
                    "DELETE FROM lancamento_tag WHERE lancamento_id IN (SELECT id FROM lancamento WHERE transferencia_id=@tid)",
                    new { tid }));
                transf.Excluir(tid);
                resolvidas++;
            }
            // An installment purchase may have several entries here; Distinct removes it once,
            // with tags on every installment, including those in other accounts.
            foreach (var cid in linhas.Where(l => l.CompraParceladaId is not null).Select(l => l.CompraParceladaId!.Value).Distinct())
            {
                Atomico.Executar(_conn, "excluir_conta_etiquetas_da_compra", () => _conn.Execute(
                    "DELETE FROM lancamento_tag WHERE lancamento_id IN (SELECT id FROM lancamento WHERE compra_parcelada_id=@cid)",
                    new { cid }));
                compras.ExcluirEmBloco(cid);
                resolvidas++;
            }
            // Everything left for this account leaves in one transaction; if any step throws,
            // tags, entries, schedule and the account itself stay as they were.
            Atomico.Executar(_conn, "excluir_conta_junto", () =>
            {
                _conn.Execute("DELETE FROM lancamento_tag WHERE lancamento_id IN (SELECT id FROM lancamento WHERE conta_id=@contaId)", new { contaId });
                // The list is read again inside the transaction, since the transfers and purchases
                // above already removed some of the entries read earlier.
                foreach (var l in Linhas(contaId))
                {
                    // Evento de aplicação aponta para o lançamento pelo lancamento_id; sai antes dele.
                    _conn.Execute("DELETE FROM evento_aplicacao WHERE lancamento_id=@id", new { id = l.Id });
                    lanc.Excluir(l.Id);
                }
                // After each entry went through its repository path, any entry left for the
                // account makes the whole transaction roll back instead of orphaning it.
                if (_conn.ExecuteScalar<long>("SELECT count(*) FROM lancamento WHERE conta_id=@contaId", new { contaId }) > 0)
                    throw new InvalidOperationException("Nada foi excluído: um lançamento desta conta não saiu pelo caminho de sempre.");
                var recService = new RecorrenciaService(_conn);
                // Each series is cancelled through the service before its rows go, so the
                // recurrence logic gets its own cleanup rather than a bare delete.
                foreach (var grupo in _conn.Query<string>(
                    "SELECT DISTINCT grupo FROM previsto WHERE conta_id=@contaId AND grupo IS NOT NULL", new { contaId }))
                    recService.CancelarSerie(grupo);
                _conn.Execute("DELETE FROM previsto WHERE conta_id=@contaId", new { contaId });
                _conn.Execute("DELETE FROM recorrencia WHERE conta_id=@contaId", new { contaId });
                new ContaRepository(_conn).Excluir(contaId);
            });
        }
        catch (Exception ex) when (resolvidas > 0 && ex is not OutOfMemoryException)
        {
            throw new InvalidOperationException(
                "A conta ficou, mas " + Plural.De(resolvidas, "transferência ou compra parcelada dela já tinha saído", "transferências ou compras parceladas dela já tinham saído") +
                ": " + MensagemDeErroDaBase.Para(ex, "gravação"), ex);
        }
        // The counts returned are the ones measured before deletion, so the transfer legs of other
        // accounts removed along the way are not in them.
        return (medida.Lancamentos, medida.Compromissos);
    }
}
