using System;
using Dapper;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// Virada de padrão da conta do exterior — a seguir de M192 (RF-338, US-015).
///
/// M192 somou `aplicacao_exterior.remunerada` com `DEFAULT 1`, e toda conta que
/// já estava no banco entrou remunerada. Esta migração desmarca as contas que
/// nada indica que rendem: as que não estão ligadas a uma conta corrente
/// (`conta_id`) e não têm rendimento registrado em `evento_exterior`.
///
/// Os ids desmarcados ficam guardados na preferência `Chave`; achada a
/// preferência, a migração não roda de novo.
/// </summary>
public sealed class M222_ContaDoExteriorNaoRemuneradaPorPadrao : IMigration
{
    public const string Chave = "exterior.m222.contas-que-passaram-a-nao-remunerada";

    public int Version => 222;
    public string Name => "conta-do-exterior-nao-remunerada-por-padrao";

    public void Up(SqliteConnection conn)
    {
        // Both guards below are required: without the table or the remunerada column from M192
        // there is nothing to flip.
        if (conn.ExecuteScalar<long>(
                "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='aplicacao_exterior'") == 0)
            return;

        if (conn.ExecuteScalar<long>(
                "SELECT count(*) FROM pragma_table_info('aplicacao_exterior') WHERE name='remunerada'") == 0)
            return;

        var daPreferencia =
            conn.ExecuteScalar<long>(
                "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='preferencia'") > 0;

        // The saved preference is the run marker. Once it exists, later runs stop here even if new
        // matching accounts appear.
        if (daPreferencia &&
            conn.ExecuteScalar<long>(
                "SELECT count(*) FROM preferencia WHERE chave=@c", new { c = Chave }) > 0)
            return;

        // conta_id and evento_exterior may be absent; each filter is added only when its source
        // exists, otherwise that condition is dropped.
        var daConta =
            conn.ExecuteScalar<long>(
                "SELECT count(*) FROM pragma_table_info('aplicacao_exterior') WHERE name='conta_id'") > 0;
        var daEvento =
            conn.ExecuteScalar<long>(
                "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='evento_exterior'") > 0;

        // Só a conta remunerada que nada sustenta: ligada a uma corrente ou com
        // rendimento registrado, ela fica como está.
        var ids = conn.Query<long>(
            "SELECT a.id FROM aplicacao_exterior a WHERE a.tipo = 'conta' AND a.remunerada = 1" +
            (daConta ? " AND a.conta_id IS NULL" : "") +
            (daEvento
                ? " AND NOT EXISTS (SELECT 1 FROM evento_exterior e WHERE e.aplicacao_exterior_id = a.id AND e.tipo = 'rendimento')"
                : ""))
            .AsList();

        // When nothing matches, no preference is written, so the migration will look again on a
        // later run.
        if (ids.Count == 0)
            return;

        // Updated one id at a time from the list already read, so exactly the listed ids are
        // changed.
        foreach (var id in ids)
            conn.Execute("UPDATE aplicacao_exterior SET remunerada = 0 WHERE id = @id", new { id });

        // Sem a tabela de preferência a desmarcação vale do mesmo jeito; a nota
        // só guarda quais contas mudaram.
        if (daPreferencia)
        {
            // Stores the ids as a JSON array, e.g. [3,7], with an ISO 8601 UTC timestamp. ON
            // CONFLICT overwrites any earlier value for the key.
            conn.Execute("""
                INSERT INTO preferencia(chave, valor, atualizado_em)
                VALUES(@c, @v, @agora)
                ON CONFLICT(chave) DO UPDATE SET valor=excluded.valor, atualizado_em=excluded.atualizado_em
                """,
                new { c = Chave, v = JsonSerializer.Serialize(ids), agora = DateTimeOffset.UtcNow.ToString("O") });
        }
    }
}
