using Dapper;

namespace BRABELIX.Data.Repositories;

/// Onde cada conta de origem de uma importação foi parar aqui. Depois de escolhido,
/// vale para as próximas importações, até ser redefinido.
public sealed class MapeamentoImportRepository : RepositorioBase
{
    /// <summary>
    /// Only the connection and optional timing are passed to the base.
    /// </summary>
    public MapeamentoImportRepository(Microsoft.Data.Sqlite.SqliteConnection conn,
        BRABELIX.Data.Infra.TimedExecutor? timing = null) : base(conn, timing) { }

    /// A conta deste BRABELIX para a conta com esta chave de origem — ou nada (ainda não foi perguntado).
    public long? ContaDe(string chaveOrigem) =>
        Timing.Run("MapeamentoImport.ContaDe", () => Conn.QuerySingleOrDefault<long?>(
            "SELECT conta_id FROM mapeamento_import WHERE chave_origem=@chaveOrigem", new { chaveOrigem }));

    /// <summary>
    /// This is an upsert. A new choice replaces conta_id but keeps the criado_em of the first
    /// mapping for that key.
    /// </summary>
    public void Definir(string chaveOrigem, long contaId) =>
        Timing.Run("MapeamentoImport.Definir", () => Conn.Execute(
            "INSERT INTO mapeamento_import(chave_origem, conta_id, criado_em) VALUES(@chaveOrigem, @contaId, @agora) " +
            "ON CONFLICT(chave_origem) DO UPDATE SET conta_id=excluded.conta_id",
            new { chaveOrigem, contaId, agora = Agora() }));
}
