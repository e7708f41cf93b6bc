/*
 * Transfers between accounts are stored as a parent row in transferencia plus lancamento legs that
 * point to it through transferencia_id. Criar writes the parent and two new opposite legs.
 * AdotarPar and AdotarParComCambio link two existing rows to a new parent instead. Desunir unlinks
 * the legs and drops the parent, and Excluir removes legs, parent and their attachments. Each
 * public method runs inside Timing.Run under its own name and uses the base class's Conn. Lookups
 * and checks run before BeginTransaction, and the writes of one operation either all commit or are
 * rolled back together.
 */
using System.Collections.Generic;
using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Repositories;

/// <summary>Transferências entre contas e desunião de transferências.</summary>
public sealed class TransferenciaRepository : RepositorioBase
{
    // Apelidos explícitos: o Dapper mapeia por nome (conta_origem_id → ContaOrigemId).
    private const string ColsT =
        "id AS Id, data AS Data, valor AS Valor, conta_origem_id AS ContaOrigemId, "
      + "conta_destino_id AS ContaDestinoId, descricao AS Descricao, criado_em AS CriadoEm";
    /// <summary>
    /// The column aliases must match Lancamento's property names, since Dapper fills the object by
    /// name; a column added without an alias would stay at its default.
    /// </summary>
    private const string ColsL =
        "id AS Id, conta_id AS ContaId, data AS Data, valor AS Valor, categoria_id AS CategoriaId, "
      + "descricao AS Descricao, transferencia_id AS TransferenciaId, origem_id AS OrigemId, "
      + "criado_em AS CriadoEm, id_externo AS IdExterno, observacao AS Observacao, "
      + "conciliado AS Conciliado, anexo_id AS AnexoId, bem_id AS BemId, parcela_id AS ParcelaId, "
      + "beneficiario_id AS BeneficiarioId, compra_parcelada_id AS CompraParceladaId, "
      + "ir_retido AS IrRetido, inss_retido AS InssRetido, fonte_pagadora AS FontePagadora, "
      + "para_quem_id AS ParaQuemId, data_fatura AS DataFatura";

    /// <summary>Timing é parâmetro opcional.</summary>
    public TransferenciaRepository(SqliteConnection conn, TimedExecutor? timing = null)
        : base(conn, timing) { }

    /// <summary>
    /// Creates the parent and both legs: the origin account gets -valor and the destination gets
    /// +valor, so the pair sums to zero. For example, valor 150 gives legs -150 and 150.
    /// </summary>
    public Transferencia Criar(
        string data,
        decimal valor,
        long contaOrigemId,
        long contaDestinoId,
        string? descricao = null) =>
        Timing.Run("Transferencia.Criar", () =>
    {
        // Only positive amounts are accepted, because the sign of each leg comes from its role
        // (origin or destination), not from valor. Zero is refused as well.
        if (valor <= 0)
            throw new ArgumentOutOfRangeException(nameof(valor), "O valor da transferência deve ser positivo.");
        // The date is checked before any query, so a bad date costs no database round trip and
        // nothing is written.
        if (!DataCalendario.EhValida(data))
            throw new ArgumentException(
                $"A data «{data}» não é um dia do calendário (aaaa-mm-dd, entre 1900 e 2100) — nada foi transferido.",
                nameof(data));

        // A missing account makes QuerySingleOrDefault return null, which becomes an
        // ArgumentException; both accounts must exist before the currency comparison below.
        var moedaOrigem = Conn.QuerySingleOrDefault<string>(
            "SELECT moeda FROM conta WHERE id=@id", new { id = contaOrigemId })
            ?? throw new ArgumentException("Conta de origem inexistente.", nameof(contaOrigemId));
        var moedaDestino = Conn.QuerySingleOrDefault<string>(
            "SELECT moeda FROM conta WHERE id=@id", new { id = contaDestinoId })
            ?? throw new ArgumentException("Conta de destino inexistente.", nameof(contaDestinoId));

        // Cross-moeda sem câmbio é recusado: cada perna carregaria o valor nominal
        // na própria moeda e a soma das pernas deixaria de fechar em zero.
        // Conversão implícita do valor nominal seria silenciosamente errada.
        if (!string.Equals(moedaOrigem, moedaDestino, StringComparison.Ordinal))
            throw new CrossMoedaException(moedaOrigem, moedaDestino);
        // One timestamp is taken once and written to the parent and both legs, so all three rows
        // share the same criado_em.
        var agora = Agora();

        // The parent insert and both leg inserts share this transaction; if any of them fails, the
        // catch rolls everything back and no half pair remains.
        using var tx = Conn.BeginTransaction();
        try
        {
            // The INSERT and last_insert_rowid() run as one command on the same connection, so the
            // id returned is the new parent's, and both legs use it as transferencia_id.
            var id = Conn.ExecuteScalar<long>(
                "INSERT INTO transferencia(data,valor,conta_origem_id,conta_destino_id,descricao,criado_em) " +
                "VALUES(@data,@valor,@o,@d,@descricao,@agora); SELECT last_insert_rowid();",
                new { data, valor, o = contaOrigemId, d = contaDestinoId, descricao, agora }, tx);

            // This is the origin leg, with the negated amount.
            Conn.Execute(
                "INSERT INTO lancamento(conta_id,data,valor,transferencia_id,descricao,criado_em) " +
                "VALUES(@conta,@data,@valor,@tid,@descricao,@agora);",
                new { conta = contaOrigemId, data, valor = -valor, tid = id, descricao, agora }, tx);

            // This is the destination leg; it keeps the positive amount.
            Conn.Execute(
                "INSERT INTO lancamento(conta_id,data,valor,transferencia_id,descricao,criado_em) " +
                "VALUES(@conta,@data,@valor,@tid,@descricao,@agora);",
                new { conta = contaDestinoId, data, valor, tid = id, descricao, agora }, tx);

            tx.Commit();
            // Only a fixed event name and tag are logged, with no amounts or account ids.
            SanitizedLog.Evento("transferencia-criada", "par-atomico");
            return new Transferencia(id, data, valor, contaOrigemId, contaDestinoId, descricao, agora);
        }
        catch
        {
            // Any failure during the three inserts or the commit rolls back, and the original
            // exception is rethrown unchanged.
            tx.Rollback();
            throw;
        }
    });

    // Adota um par EXISTENTE (já lançado, p. ex. por importação) como transferência —
    // adotar não move dinheiro, só enlaça as duas linhas.
    //
    // Recusa antes de enlaçar:
    //   - uma das linhas já pertence a uma transferência;
    //   - as duas linhas estão na mesma conta;
    //   - os valores não são exatamente opostos.
    //
    // Moeda: cross-moeda só passa por `AdotarParComCambio`; `AdotarPar` segue fail-closed.
    public Transferencia AdotarPar(
        long lancA, long lancB, string? descricao = null) =>
        Timing.Run("Transferencia.AdotarPar", () =>
        {
            // Both rows are read in full so that their link, account, amount and date can be
            // checked before anything is written.
            var a = Conn.QuerySingleOrDefault<Lancamento>(
                $"SELECT {ColsL} FROM lancamento WHERE id=@id", new { id = lancA })
                ?? throw new ArgumentException($"O lançamento {lancA} não existe — nada foi adotado.", nameof(lancA));
            var b = Conn.QuerySingleOrDefault<Lancamento>(
                $"SELECT {ColsL} FROM lancamento WHERE id=@id", new { id = lancB })
                ?? throw new ArgumentException($"O lançamento {lancB} não existe — nada foi adotado.", nameof(lancB));
            // A row that already belongs to a transfer cannot be adopted again; this also covers a
            // row that is a leg of a transfer made by Criar.
            if (a.TransferenciaId is not null || b.TransferenciaId is not null)
                throw new InvalidOperationException(
                    "Uma das duas linhas JÁ pertence a uma transferência — nada foi adotado.");
            // This also refuses lancA == lancB, since a row is always in the same account as
            // itself.
            if (a.ContaId == b.ContaId)
                throw new InvalidOperationException(
                    "As duas linhas estão na MESMA conta — transferência exige contas diferentes.");
            // The amounts must be exact opposites and non-zero: -80 and 80 pass, -80 and 79.99 are
            // refused, and 0 and 0 are refused by the first test.
            if (a.Valor == 0 || a.Valor != -b.Valor)
                throw new InvalidOperationException(
                    $"Os valores não são exatamente opostos ({a.Valor} × {b.Valor}) — nada foi adotado.");

            // The negative row is treated as the origin whatever order the ids were passed in. For
            // a=-80 in account 3 and b=80 in account 7, the transfer goes from 3 to 7.
            var saida = a.Valor < 0 ? a : b;     // lanç da CONTA DE ORIGEM
            var entrada = a.Valor < 0 ? b : a;   // lanç da CONTA DESTINO

            // Currencies are compared only after the roles are fixed, so the error message names
            // the origin and destination currencies in the right order.
            var moedaOrigem = Conn.QuerySingleOrDefault<string>(
                "SELECT moeda FROM conta WHERE id=@id", new { id = saida.ContaId })
                ?? throw new InvalidOperationException("Conta de origem inexistente.");
            var moedaDestino = Conn.QuerySingleOrDefault<string>(
                "SELECT moeda FROM conta WHERE id=@id", new { id = entrada.ContaId })
                ?? throw new InvalidOperationException("Conta de destino inexistente.");
            if (!string.Equals(moedaOrigem, moedaDestino, StringComparison.Ordinal))
                throw new CrossMoedaException(moedaOrigem, moedaDestino);
            // The dates stored on the rows are checked again, because rows written by other paths
            // (for example an import) may hold a date that Criar would refuse.
            if (!DataCalendario.EhValida(saida.Data) || !DataCalendario.EhValida(entrada.Data))
                throw new ArgumentException(
                    $"A data de uma das duas linhas («{saida.Data}» / «{entrada.Data}») não é um dia do calendário — nada foi adotado.");

            var agora = Agora();
            using var tx = Conn.BeginTransaction();
            try
            {
                // The parent takes the outgoing row's date and the positive amount. In the example
                // above that is 80 from account 3 to account 7, on a's date.
                var id = Conn.ExecuteScalar<long>(
                    "INSERT INTO transferencia(data,valor,conta_origem_id,conta_destino_id,descricao,criado_em) " +
                    "VALUES(@data,@valor,@o,@d,@descricao,@agora); SELECT last_insert_rowid();",
                    new { data = saida.Data, valor = entrada.Valor,
                          o = saida.ContaId, d = entrada.ContaId, descricao, agora }, tx);

                // The IS NULL guard makes the link conditional. If another writer linked either
                // row after the checks above, that row is not updated, fewer than 2 rows change,
                // and the throw rolls back the new parent as well.
                var soltas = Conn.Execute(
                    "UPDATE lancamento SET transferencia_id=@tid WHERE id IN (@a,@b) AND transferencia_id IS NULL",
                    new { tid = id, a = lancA, b = lancB }, tx);
                if (soltas != 2)
                    throw new InvalidOperationException(
                        "As duas linhas mudaram durante a adoção — nada foi adotado.");

                // Only after this commit do both rows carry the new transferencia_id.
                tx.Commit();
                SanitizedLog.Evento("transferencia-adotada", "par-atomico");
                return new Transferencia(id, saida.Data, entrada.Valor, saida.ContaId, entrada.ContaId, descricao, agora);
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        });

    /// <summary>Transferência com câmbio: adota um par de linhas opostas em contas
    /// de moedas diferentes (uma sai, a outra entra).
    ///
    /// Mesma moeda ⇒ delega a `AdotarPar`. Nenhum valor é convertido: a
    /// transferência registra o valor que saiu da conta de origem, com a data da
    /// linha de saída. A taxa implícita (contravalor ÷ valor) é só documental e
    /// fica apenas na descrição.</summary>
    public Transferencia AdotarParComCambio(
        long lancA, long lancB, string? descricao = null) =>
        Timing.Run("Transferencia.AdotarParComCambio", () =>
        {
            // These are the same existence, link and account checks as in AdotarPar; here the
            // amounts only need opposite signs, not equal size.
            var a = Conn.QuerySingleOrDefault<Lancamento>(
                $"SELECT {ColsL} FROM lancamento WHERE id=@id", new { id = lancA })
                ?? throw new ArgumentException($"O lançamento {lancA} não existe — nada foi adotado.", nameof(lancA));
            var b = Conn.QuerySingleOrDefault<Lancamento>(
                $"SELECT {ColsL} FROM lancamento WHERE id=@id", new { id = lancB })
                ?? throw new ArgumentException($"O lançamento {lancB} não existe — nada foi adotado.", nameof(lancB));
            if (a.TransferenciaId is not null || b.TransferenciaId is not null)
                throw new InvalidOperationException(
                    "Uma das duas linhas JÁ pertence a uma transferência — nada foi adotado.");
            if (a.ContaId == b.ContaId)
                throw new InvalidOperationException(
                    "As duas linhas estão na MESMA conta — transferência exige contas diferentes.");
            // Uma linha sai e a outra entra.
            if (a.Valor == 0 || b.Valor == 0 || Math.Sign(a.Valor) == Math.Sign(b.Valor))
                throw new InvalidOperationException(
                    $"Uma das linhas tem de sair e a outra entrar ({a.Valor} × {b.Valor}) — nada foi adotado.");

            // As in AdotarPar, the negative row is the origin, whatever order the ids were given
            // in.
            var saida = a.Valor < 0 ? a : b;     // lanç da CONTA DE ORIGEM
            var entrada = a.Valor < 0 ? b : a;   // lanç da CONTA DESTINO

            var moedaOrigem = Conn.QuerySingleOrDefault<string>(
                "SELECT moeda FROM conta WHERE id=@id", new { id = saida.ContaId })
                ?? throw new InvalidOperationException("Conta de origem inexistente.");
            // When both accounts use the same currency, the call is handed to AdotarPar, which
            // reads the rows again and also requires exact opposite amounts. So -80/79 in the same
            // currency is still refused.
            var moedaDestino = Conn.QuerySingleOrDefault<string>(
                "SELECT moeda FROM conta WHERE id=@id", new { id = entrada.ContaId })
                ?? throw new InvalidOperationException("Conta de destino inexistente.");
            // MESMA MOEDA ⇒ simples adoção.
            if (string.Equals(moedaOrigem, moedaDestino, StringComparison.Ordinal))
                return AdotarPar(lancA, lancB, descricao);
            if (!DataCalendario.EhValida(saida.Data) || !DataCalendario.EhValida(entrada.Data))
                throw new ArgumentException(
                    $"A data de uma das duas linhas («{saida.Data}» / «{entrada.Data}») não é um dia do calendário — nada foi adotado.");

            // TAXA IMPLÍCITA documental = contravalor ÷ valor nominal.
            var taxa = entrada.Valor == 0
                ? 0m
                : Math.Round(-saida.Valor / entrada.Valor, 4, MidpointRounding.ToEven);
            // The description is formatted with the pt-BR culture whatever the machine's culture
            // is. For -1000 BRL out and 200 USD in, the rate is 1000 ÷ 200 = 5. The text reads
            // "Remessa: 1.000,00 BRL por 200,00 USD (câmbio implícito 5,0000)".
            var culture = CultureInfo.GetCultureInfo("pt-BR");
            // A description passed by the caller is kept as it is; the generated text, including
            // the rate, is used only when descricao is null.
            descricao ??= $"Remessa: {(-saida.Valor).ToString("N2", culture)} {moedaOrigem} por "
                + $"{entrada.Valor.ToString("N2", culture)} {moedaDestino} "
                + $"(câmbio implícito {taxa.ToString("N4", culture)})";

            // A transferência leva a data da linha de saída e o valor que saiu da origem.
            var agora = Agora();
            using var tx = Conn.BeginTransaction();
            try
            {
                // The parent records the amount that left the origin, in the origin's currency;
                // the incoming amount appears only in the description.
                var id = Conn.ExecuteScalar<long>(
                    "INSERT INTO transferencia(data,valor,conta_origem_id,conta_destino_id,descricao,criado_em) " +
                    "VALUES(@data,@valor,@o,@d,@descricao,@agora); SELECT last_insert_rowid();",
                    new { data = saida.Data, valor = -saida.Valor,
                          o = saida.ContaId, d = entrada.ContaId, descricao, agora }, tx);

                // This uses the same conditional link as in AdotarPar: if either row was linked in
                // the meantime, the count is not 2 and the whole adoption is rolled back.
                var soltas = Conn.Execute(
                    "UPDATE lancamento SET transferencia_id=@tid WHERE id IN (@a,@b) AND transferencia_id IS NULL",
                    new { tid = id, a = lancA, b = lancB }, tx);
                if (soltas != 2)
                    throw new InvalidOperationException(
                        "As duas linhas mudaram durante a adoção — nada foi adotado.");

                tx.Commit();
                // The tag "cambio" tells these adoptions apart from the same-currency
                // "par-atomico" events in the log.
                SanitizedLog.Evento("transferencia-adotada", "cambio");
                return new Transferencia(id, saida.Data, -saida.Valor, saida.ContaId, entrada.ContaId, descricao, agora);
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        });

    /// <summary>Desunir = desfazer só o vínculo (os dois lançamentos viram avulsos).
    /// Retorna o nº de pernas afetadas (0/1/2); a transferência-pai é removida.</summary>
    public int Desunir(long id) =>
        Timing.Run("Transferencia.Desunir", () =>
    {
        // Unlinking the legs and deleting the parent share one transaction, so the two steps are
        // applied together. This method has no catch block: an exception leaves before Commit and
        // propagates unchanged.
        using var tx = Conn.BeginTransaction();
        // The count of rows updated is the return value: 2 for a normal pair, 0 for an unknown id.
        var pernas = Conn.Execute(
            "UPDATE lancamento SET transferencia_id=NULL WHERE transferencia_id=@id",
            new { id }, tx);
        // The parent is deleted after its legs are unlinked, so no lancamento is left pointing at
        // a removed transfer. The legs themselves are kept.
        Conn.Execute("DELETE FROM transferencia WHERE id=@id", new { id }, tx);
        tx.Commit();
        return pernas;
    });

    public void Excluir(long id) =>
        Timing.Run("Transferencia.Excluir", () =>
    {
        // Attachment ids must be collected before the legs are deleted, because after that step
        // the query could no longer find them through transferencia_id.
        using var tx = Conn.BeginTransaction();
        try
        {
            // Atômico ao par — as duas pernas somem, ninguém fica meio lançamento.
            // Os anexos das pernas são removidos junto. Se algo ainda apontar para
            // eles, a FK recusa e o tx faz rollback — pernas, pai e anexo intactos.
            var anexos = Conn.Query<long>(
                "SELECT anexo_id FROM lancamento WHERE transferencia_id=@id AND anexo_id IS NOT NULL",
                new { id }, tx).ToList();
            // Legs go first, then the parent, then the attachments, so each row is gone before the
            // row it references is deleted.
            Conn.Execute("DELETE FROM lancamento WHERE transferencia_id=@id", new { id }, tx);
            Conn.Execute("DELETE FROM transferencia WHERE id=@id", new { id }, tx);
            // An attachment still referenced from elsewhere makes its DELETE fail. A failure the
            // base class's check classifies as a foreign-key violation lands in the handler below.
            foreach (var a in anexos)
                Conn.Execute("DELETE FROM anexo WHERE id=@a", new { a }, tx);
            tx.Commit();
        }
        catch (SqliteException ex) when (IsFkViolation(ex))
        {
            // The rollback restores the legs, the parent and any attachments already deleted, and
            // the error is reported as FkRestrictException for the transfer.
            tx.Rollback();
            throw new FkRestrictException("transferência");
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    });

    /// <summary>
    /// The result is null when no parent row has this id.
    /// </summary>
    public Transferencia? Obter(long id) =>
        Timing.Run("Transferencia.Obter", () =>
        Conn.QuerySingleOrDefault<Transferencia>(
            $"SELECT {ColsT} FROM transferencia WHERE id=@id", new { id }));

    /// <summary>
    /// Ordering by valor lists the negative origin leg before the positive destination leg; the
    /// list is empty for an unknown id or after Desunir.
    /// </summary>
    public IReadOnlyList<Lancamento> Pernas(long transferenciaId) =>
        Timing.Run("Transferencia.Pernas", () =>
        Conn.Query<Lancamento>(
            $"SELECT {ColsL} FROM lancamento WHERE transferencia_id=@id ORDER BY valor",
            new { id = transferenciaId }).AsList());
}
