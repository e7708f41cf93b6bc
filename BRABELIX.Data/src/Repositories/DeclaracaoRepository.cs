/*
 * Creates, looks up and lists the yearly declarations of a declaratory unit, and marks one as
 * delivered; every call wraps its SQL in Timing.Run with a per-method label, and Inserir fills Id
 * and CriadoEm from the database insert.
 */
using System.Collections.Generic;
using Dapper;
using Microsoft.Data.Sqlite;
using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Repositories;

/// <summary>Declaração anual do IRPF de uma unidade declaratória; Entregar a marca como entregue.</summary>
public sealed class DeclaracaoRepository : RepositorioBase
{
    private const string Cols =
        "id AS Id, unidade_declaratoria_id AS UnidadeDeclaratoriaId, ano AS Ano, forma AS Forma, arranjo_conjugal AS ArranjoConjugal, estado AS Estado, entregue_em AS EntregueEm, criado_em AS CriadoEm";

    public DeclaracaoRepository(SqliteConnection conn, Infra.TimedExecutor? timing = null) : base(conn, timing) { }

    public Declaracao Inserir(Declaracao d)
    {
        return Timing.Run("Declaracao.Inserir", () =>
        {
            var agora = Agora();
            // The INSERT and last_insert_rowid() run in one command, so the scalar that comes back
            // is the id SQLite gave the new row.
            var id = Conn.ExecuteScalar<long>(
                "INSERT INTO declaracao(unidade_declaratoria_id,ano,forma,arranjo_conjugal,estado,entregue_em,criado_em) " +
                "VALUES(@UnidadeDeclaratoriaId,@Ano,@Forma,@ArranjoConjugal,@Estado,@EntregueEm,@Agora); SELECT last_insert_rowid();",
                new { d.UnidadeDeclaratoriaId, d.Ano, d.Forma, d.ArranjoConjugal, d.Estado, d.EntregueEm, Agora = agora });
            return d with { Id = id, CriadoEm = agora };
        });
    }

    public Declaracao? Obter(long id) => Timing.Run("Declaracao.Obter", () =>
        Conn.QuerySingleOrDefault<Declaracao>($"SELECT {Cols} FROM declaracao WHERE id=@id", new { id }));

    /// <summary>
    /// Finds the declaration for one unit and year; it returns null when none exists, and Dapper
    /// throws if more than one row matches.
    /// </summary>
    public Declaracao? Do(long unidadeId, int ano) => Timing.Run("Declaracao.Do", () =>
        Conn.QuerySingleOrDefault<Declaracao>($"SELECT {Cols} FROM declaracao WHERE unidade_declaratoria_id=@unidadeId AND ano=@ano",
            new { unidadeId, ano }));

    public IReadOnlyList<Declaracao> DoAno(int ano) => Timing.Run("Declaracao.DoAno", () =>
        Conn.Query<Declaracao>($"SELECT {Cols} FROM declaracao WHERE ano=@ano ORDER BY id", new { ano }).AsList());

    /// <summary>
    /// Newest year first; within a year, higher ids come first.
    /// </summary>
    public IReadOnlyList<Declaracao> Listar() => Timing.Run("Declaracao.Listar", () =>
        Conn.Query<Declaracao>($"SELECT {Cols} FROM declaracao ORDER BY ano DESC, id DESC").AsList());

    /// <summary>
    /// Sets estado to 'entregue' and stores the given string unchanged as entregue_em; the
    /// affected-row count is discarded, so an unknown id passes silently.
    /// </summary>
    public void Entregar(long id, string entregueEmIso) => Timing.Run("Declaracao.Entregar", () =>
        Conn.Execute("UPDATE declaracao SET estado='entregue', entregue_em=@entregueEmIso WHERE id=@id",
            new { id, entregueEmIso }));
}
