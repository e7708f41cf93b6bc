/*
 * Three Dapper repositories read and write SQLite tables through an inherited connection, wrapping
 * each call in Timing.Run under a label. Each insert takes one timestamp from Agora(), stores it
 * as criado_em, reads the new key with last_insert_rowid() in the same command, and returns a copy
 * of the input carrying that key and timestamp. Overseas events can also be re-derived when a PTAX
 * rate is revised. Annual PJ data turns unique-constraint failures into
 * RegistroDuplicadoException.
 */
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Repositories;

/// <summary>
/// Repositorio de evento_exterior.
/// </summary>
public sealed class EventoExteriorRepository : RepositorioBase
{
    /// <summary>
    /// Each column is aliased to its property name so Dapper can map the rows onto EventoExterior.
    /// Keep it in step with the table and the insert below.
    /// </summary>
    const string Cols = "id AS Id, aplicacao_exterior_id AS AplicacaoExteriorId, tipo AS Tipo, data AS Data, "
        + "valor_moeda AS ValorMoeda, cotacao_informada AS CotacaoInformada, valor_brl AS ValorBrl, "
        + "imposto_reembolsavel AS ImpostoReembolsavel, origem_id AS OrigemId, criado_em AS CriadoEm, "
        + "quantidade AS Quantidade";

    public EventoExteriorRepository(SqliteConnection conn, TimedExecutor? timing = null) : base(conn, timing) { }

    public EventoExterior Inserir(EventoExterior e) => Timing.Run("EventoExterior.Inserir", () =>
    {
        // The timestamp is read once so the stored criado_em and the returned CriadoEm are the
        // same value.
        var agora = Agora();
        var id = Conn.ExecuteScalar<long>(
            "INSERT INTO evento_exterior(aplicacao_exterior_id,tipo,data,valor_moeda,cotacao_informada,valor_brl,imposto_reembolsavel,origem_id,criado_em,quantidade) "
            + "VALUES(@AplicacaoExteriorId,@Tipo,@Data,@ValorMoeda,@CotacaoInformada,@ValorBrl,@ImpostoReembolsavel,@OrigemId,@Agora,@Quantidade); SELECT last_insert_rowid();",
            new { e.AplicacaoExteriorId, e.Tipo, e.Data, e.ValorMoeda, e.CotacaoInformada, e.ValorBrl, e.ImpostoReembolsavel, e.OrigemId, Agora = agora, e.Quantidade });
        // The with expression builds a copy, so the instance the caller passed in keeps its old
        // Id.
        return e with { Id = id, CriadoEm = agora };
    });

    /// <summary>
    /// Sorting by id after data keeps events on the same date in insertion order.
    /// </summary>
    public IReadOnlyList<EventoExterior> PorAplicacao(long aplicacaoExteriorId) => Timing.Run("EventoExterior.PorAplicacao", () =>
        Conn.Query<EventoExterior>($"SELECT {Cols} FROM evento_exterior WHERE aplicacao_exterior_id=@aplicacaoExteriorId ORDER BY data, id",
            new { aplicacaoExteriorId }).AsList()
    );

    /// Atualiza a cotacao e o valor_brl dos eventos que usavam a PTAX antiga
    /// naquela moeda/data, reconvertendo-os com a PTAX revisada.
    public int ReDerivarPelaPtaxRevisada(string moeda, string data, decimal ptaxAntiga, decimal ptaxNova)
        => Timing.Run("EventoExterior.ReDerivarPelaPtax", () =>
        {
            // When the two rates are equal no row would change, so the method returns 0 without
            // running any query.
            if (ptaxAntiga == ptaxNova) return 0;
            // SQL narrows rows to the currency and date. The match on the old rate is then done in
            // memory on the decimal values.
            var ids = Conn.Query<EventoExterior>(
                "SELECT e.id AS Id, e.aplicacao_exterior_id AS AplicacaoExteriorId, e.tipo AS Tipo, e.data AS Data, e.valor_moeda AS ValorMoeda, e.cotacao_informada AS CotacaoInformada, e.valor_brl AS ValorBrl, e.imposto_reembolsavel AS ImpostoReembolsavel, e.origem_id AS OrigemId, e.criado_em AS CriadoEm, e.quantidade AS Quantidade "
                + "FROM evento_exterior e JOIN aplicacao_exterior a ON a.id = e.aplicacao_exterior_id "
                + "WHERE a.moeda=@moeda AND e.data=@data", new { moeda, data })
                .Where(e => e.CotacaoInformada == ptaxAntiga).ToList();
            // Each row gets its own UPDATE. valor_brl is recomputed from valor_moeda, not scaled
            // from the old BRL value. For example, 100.005 × 5.0 = 500.025, which rounds away from
            // zero to 500.03.
            foreach (var e in ids)
                Conn.Execute("UPDATE evento_exterior SET cotacao_informada=@nova, valor_brl=@brl WHERE id=@id",
                    new { nova = ptaxNova, brl = Math.Round(e.ValorMoeda * ptaxNova, 2, MidpointRounding.AwayFromZero), id = e.Id });
            // The count is the number of rows that matched the old rate, which is also the number
            // of updates issued.
            return ids.Count;
        });
}

public sealed class PessoaJuridicaRepository : RepositorioBase
{
    /// <summary>
    /// These aliases map onto PessoaJuridica. Listar sorts by id after nome so that equal names
    /// keep a stable order.
    /// </summary>
    const string Cols = "id AS Id, nome AS Nome, cnpj AS Cnpj, setor AS Setor, ativa AS Ativa, criado_em AS CriadoEm";

    public PessoaJuridicaRepository(SqliteConnection conn, TimedExecutor? timing = null) : base(conn, timing) { }

    public PessoaJuridica Inserir(PessoaJuridica p) => Timing.Run("PessoaJuridica.Inserir", () =>
    {
        var agora = Agora();
        var id = Conn.ExecuteScalar<long>(
            "INSERT INTO pessoa_juridica(nome,cnpj,setor,ativa,criado_em) VALUES(@Nome,@Cnpj,@Setor,@Ativa,@Agora); SELECT last_insert_rowid();",
            new { p.Nome, p.Cnpj, p.Setor, p.Ativa, Agora = agora });
        return p with { Id = id, CriadoEm = agora };
    });

    /// Lista apenas as pessoas juridicas ativas.
    public IReadOnlyList<PessoaJuridica> Listar() => Timing.Run("PessoaJuridica.Listar", () =>
        (IReadOnlyList<PessoaJuridica>)Conn.Query<PessoaJuridica>(
            $"SELECT {Cols} FROM pessoa_juridica WHERE ativa = 1 ORDER BY nome, id").ToList()
    );
}

/// <summary>
/// This repository only inserts annual figures. No read method is defined here.
/// </summary>
public sealed class PjDadoAnualRepository : RepositorioBase
{
    public PjDadoAnualRepository(SqliteConnection conn, TimedExecutor? timing = null) : base(conn, timing) { }

    public PjDadoAnual Inserir(PjDadoAnual d) => Timing.Run("PjDadoAnual.Inserir", () =>
    {
        var agora = Agora();
        try
        {
            var id = Conn.ExecuteScalar<long>(
                "INSERT INTO pj_dado_anual(pj_id,ano,irpj_csll_devidos,lucro_contabil,criado_em) VALUES(@PjId,@Ano,@IrpjCsllDevidos,@LucroContabil,@Agora); SELECT last_insert_rowid();",
                new { d.PjId, d.Ano, d.IrpjCsllDevidos, d.LucroContabil, Agora = agora });
            return d with { Id = id, CriadoEm = agora };
        }
        catch (SqliteException ex) when (IsUniqueViolation(ex))
        {
            // Only exceptions that IsUniqueViolation accepts reach this point. Other SQLite errors
            // propagate unchanged. The message names the rejected year.
            throw new RegistroDuplicadoException("dado anual da PJ", $"o ano {d.Ano}");
        }
    });
}
