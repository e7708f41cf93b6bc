/*
 * Stores text values by key in the preferencia table, one row per key, stamping each write with
 * Agora().
 */
using Dapper;

namespace BRABELIX.Data.Repositories;

/// <summary>key-value local de configuração de UI — chave 'onboarding' traz o JSON do perfil.</summary>
public sealed class PreferenciaRepository(Microsoft.Data.Sqlite.SqliteConnection conn, Infra.TimedExecutor? timing = null) : RepositorioBase(conn, timing)
{
    /// <summary>
    /// The ON CONFLICT upsert makes a repeated key replace its value and timestamp instead of
    /// failing or adding a second row.
    /// </summary>
    public void Definir(string chave, string valor) => Timing.Run("Preferencia.Definir", () =>
        Conn.Execute(
            "INSERT INTO preferencia(chave,valor,atualizado_em) VALUES(@chave,@valor,@agora) " +
            "ON CONFLICT(chave) DO UPDATE SET valor=@valor, atualizado_em=@agora",
            new { chave, valor, agora = Agora() }));

    /// <summary>
    /// Returns null when the key has no row.
    /// </summary>
    public string? Obter(string chave) => Timing.Run("Preferencia.Obter", () =>
        Conn.QuerySingleOrDefault<string?>("SELECT valor FROM preferencia WHERE chave=@chave", new { chave }));

    public int Contar() => Timing.Run("Preferencia.Contar", () =>
        (int)Conn.ExecuteScalar<long>("SELECT count(*) FROM preferencia"));
}
