using System.Collections.Generic;
using Dapper;
using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Repositories;

/// <summary>CRUD do cadastro do contrato de um financiamento.</summary>
public sealed class ContratoFinanciamentoRepository : RepositorioBase
{
    /// <summary>
    /// Passes the connection and the optional timer to RepositorioBase, and the methods here use
    /// them as Conn and Timing.
    /// </summary>
    public ContratoFinanciamentoRepository(Microsoft.Data.Sqlite.SqliteConnection conn,
        Infra.TimedExecutor? timing = null) : base(conn, timing) { }

    private const string Cols =
        """
        id AS Id, bem_id AS BemId, descricao AS Descricao, sistema AS Sistema,
        valor_financiado AS ValorFinanciado, parcelas_total AS ParcelasTotal,
        taxa AS Taxa, data_inicio AS DataInicio, garantia_proprio_bem AS GarantiaProprioBem,
        ativa AS Ativa, criado_em AS CriadoEm, pessoa_id AS PessoaId, seguro_mensal AS SeguroMensal,
        taxa_adm_mensal AS TaxaAdmMensal, tipo_credor AS TipoCredor,
        saldo_informado AS SaldoInformado, saldo_informado_em AS SaldoInformadoEm,
        indice_correcao AS IndiceCorrecao, correcao_ate AS CorrecaoAte,
        encerrado_em AS EncerradoEm, desconto_na_quitacao AS DescontoNaQuitacao
        """;

    /// <summary>
    /// Returns ct with only Id and CriadoEm replaced and never reads the row back. Fields the
    /// INSERT omits, such as the informed balance, the correction and the closing data, keep
    /// whatever ct held in memory rather than what the row stores.
    /// </summary>
    public ContratoFinanciamento Inserir(ContratoFinanciamento ct, Microsoft.Data.Sqlite.SqliteTransaction? tx = null) => Timing.Run("ContratoFinanciamento.Inserir", () =>
    {
        // Read once so the stored criado_em and the returned CriadoEm are the same instant.
        var agora = Agora();
        // The INSERT and last_insert_rowid() run as one command on the same connection, so the
        // scalar is this row's id. When tx is given, the insert joins the caller's transaction and
        // disappears if that transaction rolls back.
        var id = Conn.ExecuteScalar<long>(
            """
            INSERT INTO contrato_financiamento(bem_id,descricao,sistema,valor_financiado,parcelas_total,taxa,
                data_inicio,garantia_proprio_bem,ativa,criado_em,pessoa_id,seguro_mensal,taxa_adm_mensal,tipo_credor)
            VALUES(@BemId,@Descricao,@Sistema,@ValorFinanciado,@ParcelasTotal,@Taxa,@DataInicio,
                @GarantiaProprioBem,@Ativa,@Agora,@PessoaId,@SeguroMensal,@TaxaAdmMensal,@TipoCredor);
            SELECT last_insert_rowid();
            """,
            new { ct.BemId, ct.Descricao, ct.Sistema, ct.ValorFinanciado, ct.ParcelasTotal, ct.Taxa,
                ct.DataInicio, ct.GarantiaProprioBem, ct.Ativa, Agora = agora, ct.PessoaId, ct.SeguroMensal,
                ct.TaxaAdmMensal, ct.TipoCredor }, tx);
        return ct with { Id = id, CriadoEm = agora };
    });

    /// <summary>
    /// Returns null when no row has this id, and also returns inactive contracts.
    /// </summary>
    public ContratoFinanciamento? Obter(long id) => Timing.Run("ContratoFinanciamento.Obter",
        () => Conn.QuerySingleOrDefault<ContratoFinanciamento>(
            $"SELECT {Cols} FROM contrato_financiamento WHERE id=@id", new { id }));

    /// <summary>
    /// Gives only the active contracts of the asset, oldest id first, or an empty list when there
    /// are none.
    /// </summary>
    public IReadOnlyList<ContratoFinanciamento> DoBem(long bemId) => Timing.Run("ContratoFinanciamento.DoBem",
        () => Conn.Query<ContratoFinanciamento>(
            $"SELECT {Cols} FROM contrato_financiamento WHERE bem_id=@bemId AND ativa=1 ORDER BY id",
            new { bemId }).AsList());

    /// <summary>
    /// Gives the active contracts across all assets, in id order.
    /// </summary>
    public IReadOnlyList<ContratoFinanciamento> Ativos() => Timing.Run("ContratoFinanciamento.Ativos",
        () => Conn.Query<ContratoFinanciamento>(
            $"SELECT {Cols} FROM contrato_financiamento WHERE ativa=1 ORDER BY id").AsList());

    /// <summary>
    /// Gives every contract, including those closed by Encerrar.
    /// </summary>
    public IReadOnlyList<ContratoFinanciamento> Todos() => Timing.Run("ContratoFinanciamento.Todos",
        () => Conn.Query<ContratoFinanciamento>(
            $"SELECT {Cols} FROM contrato_financiamento ORDER BY id").AsList());

    /// <summary>
    /// Marca o contrato como encerrado (inativo + histórico):
    /// registra quando encerrou e o desconto de antecipação, preservados
    /// por <c>COALESCE</c> quando não informados (extratos antigos não
    /// fornecem).
    /// </summary>
    public void Encerrar(long id, Microsoft.Data.Sqlite.SqliteTransaction? tx = null,
        string? encerradoEm = null, decimal? desconto = null) => Timing.Run("ContratoFinanciamento.Encerrar",
        () => Conn.Execute(
            "UPDATE contrato_financiamento SET ativa=0, encerrado_em=COALESCE(@encerradoEm, encerrado_em), " +
            "desconto_na_quitacao=COALESCE(@desconto, desconto_na_quitacao) WHERE id=@id",
            new { id, encerradoEm, desconto }, transaction: tx));

    /// <summary>Vincula (ou desvincula, com <c>null</c>) o credor do contrato
    /// (classificação por participação).</summary>
    public int DefinirPessoa(long id, long? pessoaId) => Timing.Run("ContratoFinanciamento.DefinirPessoa",
        () => Conn.Execute("UPDATE contrato_financiamento SET pessoa_id=@pessoaId WHERE id=@id", new { id, pessoaId }));

    /// <summary>Declara (ou retira) a garantia de "o próprio bem" no contrato
    /// — fato do contrato, não da classificação.</summary>
    public void DefinirGarantiaProprioBem(long id, bool garantia) => Timing.Run("ContratoFinanciamento.DefinirGarantiaProprioBem",
        () => Conn.Execute("UPDATE contrato_financiamento SET garantia_proprio_bem=@g WHERE id=@id",
            new { id, g = garantia ? 1 : 0 }));

    /// <summary>Informa o saldo devedor que a instituição declarou, com a data
    /// de referência (<c>dataIso</c>, ISO). <c>saldo = null</c>
    /// apaga o informado (aditivo).</summary>
    public void DefinirSaldoInformado(long id, decimal? saldo, string dataIso) => Timing.Run("ContratoFinanciamento.DefinirSaldoInformado",
        () => Conn.Execute(
            "UPDATE contrato_financiamento SET saldo_informado=@saldo, saldo_informado_em=@dataIso WHERE id=@id",
            new { id, saldo, dataIso }));

    /// <summary>Trecho de correção monetária manual (aditivo):
    /// índice (IPCA/TR) e data-alvo (ISO). <c>indice = null</c> limpa.</summary>
    public void DefinirCorrecao(long id, string? indice, string? ateIso) => Timing.Run("ContratoFinanciamento.DefinirCorrecao",
        () => Conn.Execute(
            "UPDATE contrato_financiamento SET indice_correcao=@indice, correcao_ate=@ateIso WHERE id=@id",
            new { id, indice, ateIso }));
}
