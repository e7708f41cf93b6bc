using System.Collections.Generic;
using Dapper;
using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Repositories;

/// <summary>Persistência de snapshots de apuração por motores.</summary>
public sealed class ApuracaoRepository : RepositorioBase
{
    public ApuracaoRepository(Microsoft.Data.Sqlite.SqliteConnection conn,
        Infra.TimedExecutor? timing = null) : base(conn, timing) { }

    private const string Cols =
        "id AS Id, motor AS Motor, competencia_ano AS CompetenciaAno, competencia_mes AS CompetenciaMes, " +
        "computado_json AS ComputadoJson, computado_em AS ComputadoEm, declarado_json AS DeclaradoJson, " +
        "declarado_em AS DeclaradoEm, criado_em AS CriadoEm, declaracao_id AS DeclaracaoId, pessoa_id AS PessoaId, bem_id AS BemId";

    /// <summary>Snapshot novo começa sem declarado_* — a casca decide
    /// quando promover computado→declarado.
    /// <paramref name="bemId"/> é coluna de terreno do motor de imóveis
    /// — omissão preserva a chamada de IRPF.</summary>
    public Apuracao Criar(string motor, int ano, int? mes, string computadoJson, long? declaracaoId, long? pessoaId, long? bemId = null)
        => Timing.Run("Apuracao.Criar", () =>
        {
            // computado_em and criado_em get the same instant, so a snapshot never recomputed
            // shows both equal.
            var agora = Agora();
            // declarado_json and declarado_em are left out, so a new snapshot starts undeclared.
            // mes may be null and is stored as is.
            var id = Conn.ExecuteScalar<long>(
                """
                INSERT INTO apuracao(motor,competencia_ano,competencia_mes,computado_json,computado_em,criado_em,declaracao_id,pessoa_id,bem_id)
                VALUES(@motor,@ano,@mes,@computadoJson,@agora,@agora,@declaracaoId,@pessoaId,@bemId);
                SELECT last_insert_rowid();
                """,
                new { motor, ano, mes, computadoJson, agora, declaracaoId, pessoaId, bemId });
            // The row is reread so the caller gets it as stored, including any table defaults. The
            // null-forgiving operator relies on the row just inserted on this same connection.
            return Obter(id)!;
        });

    /// <summary>
    /// Returns null when the id does not exist. MarcarDeclarado turns that case into an exception.
    /// </summary>
    public Apuracao? Obter(long id) => Timing.Run("Apuracao.Obter", () =>
        Conn.QuerySingleOrDefault<Apuracao>(
            "SELECT id AS Id, motor AS Motor, competencia_ano AS CompetenciaAno, competencia_mes AS CompetenciaMes, " +
            "computado_json AS ComputadoJson, computado_em AS ComputadoEm, declarado_json AS DeclaradoJson, " +
            "declarado_em AS DeclaradoEm, criado_em AS CriadoEm, declaracao_id AS DeclaracaoId, pessoa_id AS PessoaId, bem_id AS BemId " +
            "FROM apuracao WHERE id=@id", new { id }));

    /// <summary>Vincula (ou desvincula, com <c>null</c>) a apuração a uma
    /// declaração: a âncora passa da chave <c>(motor, ano)</c>
    /// para o id da declaração.</summary>
    public void LigarADeclaracao(long apuracaoId, long? declaracaoId) => Timing.Run("Apuracao.LigarADeclaracao",
        () => Conn.Execute("UPDATE apuracao SET declaracao_id=@declaracaoId WHERE id=@apuracaoId",
            new { apuracaoId, declaracaoId }));

    /// <summary>Apurações de uma declaração, por competência.</summary>
    public IReadOnlyList<Apuracao> DaDeclaracao(long declaracaoId) => Timing.Run("Apuracao.DaDeclaracao",
        () => Conn.Query<Apuracao>(
            "SELECT id AS Id, motor AS Motor, competencia_ano AS CompetenciaAno, competencia_mes AS CompetenciaMes, " +
            "computado_json AS ComputadoJson, computado_em AS ComputadoEm, declarado_json AS DeclaradoJson, " +
            "declarado_em AS DeclaradoEm, criado_em AS CriadoEm, declaracao_id AS DeclaracaoId, pessoa_id AS PessoaId, bem_id AS BemId " +
            "FROM apuracao WHERE declaracao_id=@declaracaoId ORDER BY competencia_ano, competencia_mes, id",
            new { declaracaoId }).AsList());

    /// <summary>Apurações de um ano (todos os motores/competências), por
    /// motor e mês.</summary>
    public IReadOnlyList<Apuracao> DoAno(int ano) => Timing.Run("Apuracao.DoAno",
        () => Conn.Query<Apuracao>(
            "SELECT id AS Id, motor AS Motor, competencia_ano AS CompetenciaAno, competencia_mes AS CompetenciaMes, " +
            "computado_json AS ComputadoJson, computado_em AS ComputadoEm, declarado_json AS DeclaradoJson, " +
            "declarado_em AS DeclaradoEm, criado_em AS CriadoEm, declaracao_id AS DeclaracaoId, pessoa_id AS PessoaId, bem_id AS BemId " +
            "FROM apuracao WHERE competencia_ano=@ano ORDER BY motor, competencia_mes, id",
            new { ano }).AsList());

    /// <summary>Atualiza o computado (recompute ao corrigir o lançamento que
    /// alimenta a apuração) — nunca toca em declarado_* (imutável,
    /// §28.1); aqui só persiste o novo computado.</summary>
    public void Recompute(long id, string novoComputadoJson) => Timing.Run("Apuracao.Recompute", () =>
        Conn.Execute("UPDATE apuracao SET computado_json=@novoComputadoJson, computado_em=@agora WHERE id=@id",
            new { id, novoComputadoJson, agora = Agora() }));

    /// <summary>Vincula (ou desvincula, com <c>null</c>) a pessoa originada —
    /// prestador do recibo (motor #6). Coluna aditiva, segue
    /// o padrão de declaracao_id — nunca muda os valores do computado.</summary>
    public int DefinirPessoa(long id, long? pessoaId) => Timing.Run("Apuracao.DefinirPessoa",
        () => Conn.Execute("UPDATE apuracao SET pessoa_id=@pessoaId WHERE id=@id", new { id, pessoaId }));

    /// <summary>Estorno (correção dos lançamentos): apaga a
    /// apuração enquanto ela não foi declarada — com <c>declarado_json</c>
    /// preenchido (§28.1) nada é apagado. Devolve as linhas removidas:
    /// 0 = nada apagável (ou inexistente).</summary>
    public int Excluir(long id) => Timing.Run("Apuracao.Excluir",
        () => Conn.Execute("DELETE FROM apuracao WHERE id=@id AND declarado_json IS NULL", new { id }));

    /// <summary>
    /// Marca a apuração como declarada: copia computado_json para declarado_json.
    /// ⚠ IMUTÁVEL: levanta <see cref="DeclaradoImutavelException"/> se já declarado.
    /// </summary>
    public void MarcarDeclarado(long id) => Timing.Run("Apuracao.MarcarDeclarado", () =>
    {
        // A missing id fails loudly, whereas Excluir on a missing id just returns 0.
        var a = Obter(id) ?? throw new System.ArgumentException("Apuração inexistente.", nameof(id));
        // Declaring twice is refused. Together with the declarado_json IS NULL filter in Excluir,
        // this keeps a declared snapshot from being redeclared or deleted. Recompute can still
        // change computado_json afterwards, while declarado_json keeps the old value.
        if (a.DeclaradoJson is not null) throw new DeclaradoImutavelException();

        // The copy happens inside SQLite, so declarado_json receives the computado_json stored at
        // update time, not the value read above.
        Conn.Execute(
            "UPDATE apuracao SET declarado_json=computado_json, declarado_em=@agora WHERE id=@id",
            new { id, agora = Agora() });
    });

    /// <summary>
    /// Sempre lança <see cref="DeclaradoImutavelException"/> — mantida por
    /// compatibilidade de API: o declarado não é
    /// sobrescrito.
    /// </summary>
    public void AtualizarDeclarado(long id, string json) => Timing.Run("Apuracao.AtualizarDeclarado", () =>
        throw new DeclaradoImutavelException());
}
