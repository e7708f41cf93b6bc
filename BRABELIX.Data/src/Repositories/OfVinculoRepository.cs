using Dapper;
using BRABELIX.Data.Domain;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Repositories;

/// <summary>
/// A impressão digital de cada entidade que já veio do OpenFinance: o id externo aponta
/// para o (tipo, id) do registro local, para que reimportar não duplique. O tipo é o
/// NOME GENÉRICO do alvo (aplicacao/operacao/evento/contrato).
/// </summary>
public sealed class OfVinculoRepository : RepositorioBase
{
    /// <summary>
    /// Only the connection and optional timing are passed to the base.
    /// </summary>
    public OfVinculoRepository(SqliteConnection conn, BRABELIX.Data.Infra.TimedExecutor? timing = null) : base(conn, timing) { }

    // Tipo genérico do alvo no vínculo.
    public const string Aplicacao = "aplicacao", Operacao = "operacao", Evento = "evento", Contrato = "contrato";

    /// O (tipo, alvo) que um id já vinculado aponta, ou null se ainda não veio do OF.
    public (string tipo, long alvoId)? Obter(string idExterno) =>
        Timing.Run("OfVinculo.Obter", () => Conn.QueryFirstOrDefault<(string tipo, long alvoId)?>(
            "SELECT tipo, alvo_id FROM of_vinculo WHERE id_externo=@idExterno", new { idExterno }));

    /// Grava o vínculo, ou o repõe se o id externo já apontava para outro alvo.
    public void Definir(string idExterno, string tipo, long alvoId, SqliteTransaction? tx = null) =>
        Timing.Run("OfVinculo.Definir", () => Conn.Execute(
            "INSERT INTO of_vinculo(id_externo, tipo, alvo_id, criado_em) VALUES(@idExterno, @tipo, @alvoId, @agora) " +
            "ON CONFLICT(id_externo) DO UPDATE SET tipo = excluded.tipo, alvo_id = excluded.alvo_id",
            new { idExterno, tipo, alvoId, agora = Agora() }, tx));

    /// Se o alvo vinculado ainda é um registro VIVO (não apagado): o vínculo prova o
    /// ELO, nunca a existência do registro.
    public bool AlvoExiste(string tipo, long alvoId) => Timing.Run("OfVinculo.AlvoExiste", () =>
    {
        // The table name comes only from this fixed map, never straight from `tipo`, so the
        // interpolated SQL only ever names these tables. Operacao uses its own value, "operacao",
        // as the table name.
        var tabela = tipo switch
        {
            Aplicacao => "aplicacao_financeira",
            Operacao => Operacao,
            Evento => "evento_aplicacao",
            Contrato => "contrato_financiamento",
            _ => null
        };
        // An unknown tipo gives false without any query. A known one counts rows with that id, so
        // 0 means the record was deleted.
        return tabela != null && Conn.ExecuteScalar<long>($"SELECT count(*) FROM {tabela} WHERE id=@alvoId", new { alvoId }) > 0;
    });
}
