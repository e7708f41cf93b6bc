/*
 * Stores and reads the fraction of an asset that a given declaration reports, as rows of
 * bem_fracao_declarada, with each call timed under its own name through Timing.Run. Inserir writes
 * the fraction as text and returns a copy carrying the new rowid and timestamp. Do fetches the row
 * for one asset and declaration pair, Da lists a declaration's rows by asset, and Remover deletes
 * by id.
 */
using System.Collections.Generic;
using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Repositories;

/// <summary>
/// Participação dono×IR — tabela filha de bem_declarada (sempre numéricos).
/// </summary>
public sealed class BemFracaoDeclaradaRepository : RepositorioBase
{
    private const string Cols = "id AS Id, bem_id AS BemId, declaracao_id AS DeclaracaoId, fracao AS Fracao, criado_em AS CriadoEm";

    public BemFracaoDeclaradaRepository(SqliteConnection conn, TimedExecutor? timing = null) : base(conn, timing) { }

    public BemFracaoDeclarada Inserir(BemFracaoDeclarada f) => Timing.Run("BemFracaoDeclarada.Inserir", () =>
    {
        // Agora is read once, so the stored criado_em and the returned CriadoEm are the same
        // value.
        var agora = Agora();
        // The INSERT and last_insert_rowid() run in one command on this connection, so the scalar
        // returned is the id of the row just inserted; the fraction is written with the invariant
        // culture, so 0.5 is stored as "0.5" and not "0,5".
        var id = Conn.ExecuteScalar<long>(
            "INSERT INTO bem_fracao_declarada(bem_id,declaracao_id,fracao,criado_em) VALUES(@BemId,@DeclaracaoId,@Fracao,@Agora); SELECT last_insert_rowid();",
            new { f.BemId, f.DeclaracaoId, Fracao = f.Fracao.ToString(CultureInfo.InvariantCulture), Agora = agora });
        // A copy is returned, and the record passed in keeps its original Id and CriadoEm.
        return f with { Id = id, CriadoEm = agora };
    });

    /// <summary>Fração que o IR declara de um bem (0..1); null se não há.</summary>
    public BemFracaoDeclarada? Do(long bemId, long declaracaoId) => Timing.Run("BemFracaoDeclarada.Do", () =>
        Conn.QuerySingleOrDefault<BemFracaoDeclarada>(
            "SELECT id AS Id, bem_id AS BemId, declaracao_id AS DeclaracaoId, fracao AS Fracao, criado_em AS CriadoEm FROM bem_fracao_declarada WHERE bem_id=@bemId AND declaracao_id=@declaracaoId",
            new { bemId, declaracaoId }));

    public IReadOnlyList<BemFracaoDeclarada> Da(long declaracaoId) =>
        Timing.Run("BemFracaoDeclarada.Da", () => Conn.Query<BemFracaoDeclarada>(
            "SELECT id AS Id, bem_id AS BemId, declaracao_id AS DeclaracaoId, fracao AS Fracao, criado_em AS CriadoEm FROM bem_fracao_declarada WHERE declaracao_id=@declaracaoId ORDER BY bem_id",
            new { declaracaoId }).AsList());

    /// <summary>
    /// Returns the number of rows deleted, which is 0 when no row has that id.
    /// </summary>
    public int Remover(long id) => Timing.Run("BemFracaoDeclarada.Remover", () =>
        Conn.Execute("DELETE FROM bem_fracao_declarada WHERE id=@id", new { id }));
}
