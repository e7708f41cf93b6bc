/*
 * Inserts and reads declaratory units. Before each insert it checks that the type code exists and,
 * when that type's tipo_unidade_declaratoria row demands a person, that one is given.
 */
using System;
using System.Collections.Generic;
using Dapper;
using Microsoft.Data.Sqlite;
using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Repositories;

/// <summary>Unidade declaratória — tipo, pessoa (quando o tipo a exige), rótulo e vigência.</summary>
public sealed class UnidadeDeclaratoriaRepository : RepositorioBase
{
    private const string Cols =
        "id AS Id, tipo_codigo AS TipoCodigo, pessoa_id AS PessoaId, rotulo AS Rotulo, vigencia_inicio AS VigenciaInicio, vigencia_fim AS VigenciaFim, ativa AS Ativa, criado_em AS CriadoEm";

    public UnidadeDeclaratoriaRepository(SqliteConnection conn, Infra.TimedExecutor? timing = null) : base(conn, timing) { }

    public UnidadeDeclaratoria Inserir(UnidadeDeclaratoria u)
    {
        return Timing.Run("UnidadeDeclaratoria.Inserir", () =>
        {
            // Null here means that no type row has that code, or that its exige_pessoa is null;
            // either way the insert stops before anything is written.
            var exige = Conn.QuerySingleOrDefault<int?>("SELECT exige_pessoa FROM tipo_unidade_declaratoria WHERE codigo=@c", new { c = u.TipoCodigo });
            if (exige is null) throw new InvalidOperationException($"Tipo de unidade declaratória '{u.TipoCodigo}' não existe.");
            // For example, a type with exige_pessoa = 1 and PessoaId null throws, while
            // exige_pessoa = 0 accepts a unit with no person.
            if (exige == 1 && u.PessoaId is null) throw new InvalidOperationException($"Unidade do tipo '{u.TipoCodigo}' exige uma pessoa.");

            var agora = Agora();
            var id = Conn.ExecuteScalar<long>(
                "INSERT INTO unidade_declaratoria(tipo_codigo,pessoa_id,rotulo,vigencia_inicio,vigencia_fim,ativa,criado_em) " +
                "VALUES(@TipoCodigo,@PessoaId,@Rotulo,@VigenciaInicio,@VigenciaFim,@Ativa,@Agora); SELECT last_insert_rowid();",
                new { u.TipoCodigo, u.PessoaId, u.Rotulo, u.VigenciaInicio, u.VigenciaFim, u.Ativa, Agora = agora });
            // Returns a copy carrying the new rowid and the same timestamp that was stored in
            // criado_em.
            return u with { Id = id, CriadoEm = agora };
        });
    }

    public UnidadeDeclaratoria? Obter(long id) => Timing.Run("UnidadeDeclaratoria.Obter", () =>
        Conn.QuerySingleOrDefault<UnidadeDeclaratoria>($"SELECT {Cols} FROM unidade_declaratoria WHERE id=@id", new { id }));

    /// <summary>
    /// Only units with ativa = 1, sorted by rotulo; Obter still returns inactive units by id.
    /// </summary>
    public IReadOnlyList<UnidadeDeclaratoria> Listar() => Timing.Run("UnidadeDeclaratoria.Listar", () =>
        Conn.Query<UnidadeDeclaratoria>($"SELECT {Cols} FROM unidade_declaratoria WHERE ativa=1 ORDER BY rotulo").AsList());
}
