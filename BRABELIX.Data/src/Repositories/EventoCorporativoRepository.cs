/*
 * Stores the corporate events of an asset that change its share count. Inserir checks the type,
 * the factor and the date before writing, and it can join a caller's transaction. AteCorte returns
 * an asset's events up to and including a cutoff date, sorted by date and id. Inside a scope
 * opened by LerUmaVezAte, AteCorte passes the request to the _cadeia object, together with
 * LerAteCorte as the reader and the event date as the key. Outside such a scope it queries
 * directly.
 */
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Repositories;

/// <summary>
/// Os eventos que mexem na QUANTIDADE de cotas sem mexer em nada de caixa.
/// </summary>
public sealed class EventoCorporativoRepository : RepositorioBase
{
    private const string Cols = """
        id AS Id, ativo_id AS AtivoId, data AS Data, tipo AS Tipo,
        fator AS Fator, custo_unitario AS CustoUnitario,
        observacao AS Observacao, criado_em AS CriadoEm
        """;

    /// <summary>
    /// This is null outside a LerUmaVezAte scope. While it is null, AteCorte goes straight to
    /// LerAteCorte.
    /// </summary>
    private LeituraUnicaAteCorte<long, EventoCorporativo>? _cadeia;

    public EventoCorporativoRepository(SqliteConnection conn, TimedExecutor? timing = null)
        : base(conn, timing) { }

    /// <param name="tx">
    /// Transação a que a escrita se junta.
    /// </param>
    public EventoCorporativo Inserir(EventoCorporativo e, SqliteTransaction? tx = null) =>
        Timing.Run("EventoCorporativo.Inserir", () =>
        {
            // Only these three exact lowercase strings pass. A type spelled "bonificação", with
            // accents, is rejected.
            if (e.Tipo is not ("desdobramento" or "grupamento" or "bonificacao"))
                throw new ArgumentException(
                    $"Tipo de evento «{e.Tipo}» não existe: desdobramento, "
                    + "grupamento ou bonificação.", nameof(e));

            // A factor of 0 or any negative value is rejected before anything is written.
            if (e.Fator <= 0)
                throw new ArgumentException(
                    "O fator do evento precisa ser maior que zero.", nameof(e));

            // The date must pass DataCalendario.EhValida before the insert.
            if (!DataCalendario.EhValida(e.Data))
                throw new ArgumentException(
                    $"A data «{e.Data}» não é um dia do calendário.", nameof(e));

            // The same agora value is stored and returned, so the record and the row agree.
            var agora = Agora();
            // Passing tx makes the insert part of the caller's transaction. The read methods here
            // pass no transaction.
            var id = Conn.ExecuteScalar<long>(
                """
                INSERT INTO evento_corporativo(ativo_id,data,tipo,fator,custo_unitario,observacao,criado_em)
                VALUES(@AtivoId,@Data,@Tipo,@Fator,@CustoUnitario,@Observacao,@agora);
                SELECT last_insert_rowid();
                """,
                new
                {
                    e.AtivoId,
                    e.Data,
                    e.Tipo,
                    e.Fator,
                    e.CustoUnitario,
                    e.Observacao,
                    agora
                },
                tx);
            return e with { Id = id, CriadoEm = agora };
        });

    public EventoCorporativo? Obter(long id) =>
        Timing.Run("EventoCorporativo.Obter", () =>
            Conn.QuerySingleOrDefault<EventoCorporativo>(
                $"SELECT {Cols} FROM evento_corporativo WHERE id=@id",
                new { id }));

    /// <summary>
    /// Returns the number of rows deleted: 0 when the id does not exist, 1 when it does.
    /// </summary>
    public int Excluir(long id) =>
        Timing.Run("EventoCorporativo.Excluir", () =>
            Conn.Execute("DELETE FROM evento_corporativo WHERE id=@id", new { id }));

    /// <summary>
    /// Sorting by id as well breaks ties between events on the same date.
    /// </summary>
    public IReadOnlyList<EventoCorporativo> DoAtivo(long ativoId) =>
        Timing.Run("EventoCorporativo.DoAtivo", () =>
            Conn.Query<EventoCorporativo>(
                $"SELECT {Cols} FROM evento_corporativo WHERE ativo_id=@ativoId ORDER BY data, id",
                new { ativoId }).AsList());

    /// <summary>
    /// Eventos de que o saldo na data de corte depende: os anteriores e os
    /// da própria data, em ordem — afetar as quantidades não é a mesma
    /// conta em qualquer ordem entre si.
    /// </summary>
    public IReadOnlyList<EventoCorporativo> AteCorte(long ativoId,
        string corteIso) =>
        Timing.Run("EventoCorporativo.AteCorte", () =>
            _cadeia?.Recorte(ativoId, corteIso, c => LerAteCorte(ativoId, c),
                       e => e.Data)
            ?? LerAteCorte(ativoId, corteIso));

    private List<EventoCorporativo> LerAteCorte(long ativoId, string corteIso) =>
        Conn.Query<EventoCorporativo>(
            $"SELECT {Cols} FROM evento_corporativo WHERE ativo_id=@ativoId AND data<=@corteIso ORDER BY data, id",
            new { ativoId, corteIso }).AsList();
    /// <summary>Como em <see cref="CompraRepository.LerUmaVezAte"/>.</summary>
    public IDisposable LerUmaVezAte(string corteMaximo)
    {
        // The previous scope is saved and restored on dispose, so nested scopes unwind. For
        // example, with scope A open, opening B and then disposing B puts A back.
        var antes = _cadeia;
        _cadeia = new LeituraUnicaAteCorte<long, EventoCorporativo>(corteMaximo);
        return new FimDaCadeia(() => _cadeia = antes);
    }
}
