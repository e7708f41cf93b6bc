/*
 * Stores and reads the people attached to a declaration, with their role in it, over a shared
 * SQLite connection; each call runs its SQL inside Timing.Run under its own label.
 */
using System.Collections.Generic;
using Dapper;
using Microsoft.Data.Sqlite;
using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Repositories;

/// <summary>Membro de uma declaração e o seu papel nela.</summary>
public sealed class DeclaracaoMembroRepository : RepositorioBase
{
    /// <summary>
    /// Aliases each snake_case column to its property name so that Dapper can fill
    /// DeclaracaoMembro.
    /// </summary>
    private const string Cols =
        "id AS Id, declaracao_id AS DeclaracaoId, pessoa_id AS PessoaId, papel_na_declaracao AS PapelNaDeclaracao, criado_em AS CriadoEm";

    public DeclaracaoMembroRepository(SqliteConnection conn, Infra.TimedExecutor? timing = null) : base(conn, timing) { }

    public DeclaracaoMembro Inserir(DeclaracaoMembro m)
    {
        return Timing.Run("DeclaracaoMembro.Inserir", () =>
        {
            // Read once so that the stored criado_em and the returned record carry the same value.
            var agora = Agora();
            var id = Conn.ExecuteScalar<long>(
                "INSERT INTO declaracao_membro(declaracao_id,pessoa_id,papel_na_declaracao,criado_em) " +
                "VALUES(@DeclaracaoId,@PessoaId,@PapelNaDeclaracao,@Agora); SELECT last_insert_rowid();",
                new { m.DeclaracaoId, m.PessoaId, m.PapelNaDeclaracao, Agora = agora });
            // Returns a copy of the input with the new rowid and timestamp; the record that was
            // passed in keeps its old Id.
            return m with { Id = id, CriadoEm = agora };
        });
    }

    public IReadOnlyList<DeclaracaoMembro> Da(long declaracaoId) => Timing.Run("DeclaracaoMembro.Da", () =>
        Conn.Query<DeclaracaoMembro>($"SELECT {Cols} FROM declaracao_membro WHERE declaracao_id=@declaracaoId ORDER BY id", new { declaracaoId }).AsList());

    /// <summary>
    /// Returns the number of rows deleted, which is 0 when no member has that id.
    /// </summary>
    public int Remover(long id) => Timing.Run("DeclaracaoMembro.Remover", () =>
        Conn.Execute("DELETE FROM declaracao_membro WHERE id=@id", new { id }));
}
