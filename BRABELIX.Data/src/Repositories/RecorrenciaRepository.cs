/*
 * Stores and reads rows of the recorrencia table through Dapper on the connection given to the
 * base class, each call wrapped in Timing.Run under its own label. Inserting stamps the creation
 * time and hands back the record with its new id, and rows count as active while their
 * cancellation time is null.
 */
namespace BRABELIX.Data.Repositories;

using Dapper;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;

/// <summary>
/// CRUD puro de <c>recorrencia</c>. Cada qual linha gera um conjunto de ocorrências previstas
/// (<c>situacao = 'Gerada'</c>) — nunca é processada na hora. Não passa por UoW (INSERT/UPDATE simples).
/// </summary>
public sealed class RecorrenciaRepository : RepositorioBase
{
    /// <summary>
    /// Aliases match the Recorrencia parameter names so Dapper can map each column by name, so a
    /// column added to the record must be added here too.
    /// </summary>
    private const string Cols = """
        id AS Id, grupo AS Grupo, repeticao AS Repeticao, conta_id AS ContaId,
        categoria_id AS CategoriaId, inicio AS Inicio, valor AS Valor,
        descricao AS Descricao, total_ocorrencias AS TotalOcorrencias,
        cancelada_em AS CanceladaEm, criado_em AS CriadoEm,
        intervalo_meses AS IntervaloMeses
        """;

    public RecorrenciaRepository(SqliteConnection conn, TimedExecutor? timing = null) : base(conn, timing) { }

    public Recorrencia Inserir(Recorrencia r) => Timing.Run("Recorrencia.Inserir", () =>
    {
        // Read once so the stored criado_em and the returned CriadoEm are the same value.
        var agora = Agora();
        // The INSERT and last_insert_rowid run as one command, so the scalar is the new row's id,
        // and cancelada_em starts NULL, leaving the row active.
        var id = Conn.ExecuteScalar<long>("""
            INSERT INTO recorrencia(grupo,repeticao,conta_id,categoria_id,inicio,valor,descricao,
                total_ocorrencias,cancelada_em,criado_em,intervalo_meses)
            VALUES(@Grupo,@Repeticao,@ContaId,@CategoriaId,@Inicio,@Valor,@Descricao,
                @TotalOcorrencias,NULL,@Agora,@IntervaloMeses);
            SELECT last_insert_rowid();
            """, new
        {
            r.Grupo,
            r.Repeticao,
            r.ContaId,
            r.CategoriaId,
            r.Inicio,
            r.Valor,
            r.Descricao,
            r.TotalOcorrencias,
            Agora = agora,
            r.IntervaloMeses,
        });
        // Returns a copy, so the caller's record keeps Id 0 and an empty CriadoEm.
        return r with { Id = id, CriadoEm = agora };
    });

    /// <summary>
    /// QuerySingleOrDefault gives null when no row has this group and throws if several do.
    /// </summary>
    public Recorrencia? PorGrupo(string grupo) => Timing.Run("Recorrencia.PorGrupo", () =>
        Conn.QuerySingleOrDefault<Recorrencia>(
            $"SELECT {Cols} FROM recorrencia WHERE grupo=@grupo", new { grupo }));

    /// <summary>Recorrências ainda não canceladas (todas, independente de tipo).</summary>
    public IReadOnlyList<Recorrencia> Ativas() => Timing.Run("Recorrencia.Ativas", () =>
        Conn.Query<Recorrencia>(
            $"SELECT {Cols} FROM recorrencia WHERE cancelada_em IS NULL ORDER BY id").AsList());

    /// <summary>Marca a recorrência do grupo como cancelada, se ainda estiver ativa.</summary>
    public void Cancelar(string grupo) => Timing.Run("Recorrencia.Cancelar", () =>
        Conn.Execute("UPDATE recorrencia SET cancelada_em=@agora WHERE grupo=@grupo AND cancelada_em IS NULL",
            new { agora = Agora(), grupo }));
}
