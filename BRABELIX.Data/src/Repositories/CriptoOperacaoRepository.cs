using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Repositories;

/// <summary>
/// Operações de criptoativo (o movimentador da carteira) + seu CRUD
/// (<c>CriptoOperacaoView</c> / FrmOperacionalCriptoAtivos). Rastreáveis: o que criou cada operação.
/// </summary>
public sealed class CriptoOperacaoRepository(SqliteConnection conn, TimedExecutor? timing = null) : RepositorioBase(conn, timing)
{
    /// <summary>
    /// Aliases map snake_case columns to record properties for Dapper. A column without an alias
    /// here stays at its default when read.
    /// </summary>
    private const string Cols = "id AS Id, cripto_ativo_id AS CriptoAtivoId, tipo AS Tipo, data AS Data, quantidade AS Quantidade, "
        + "preco_unitario AS PrecoUnitario, custos AS Custos, exchange AS Exchange, origem_id AS OrigemId, criado_em AS CriadoEm, "
        + "custodia AS Custodia, ativo_recebido_id AS AtivoRecebidoId, quantidade_recebida AS QuantidadeRecebida, "
        + "valor_mercado_permuta AS ValorMercadoPermuta, custodia_destino AS CustodiaDestino, pessoa_id AS PessoaId, lancamento_id AS LancamentoId";

    public CriptoOperacao Atualizar(CriptoOperacao o) => Timing.Run("CriptoOperacao.Atualizar", () =>
    {
        // Only the editable fields are written. The asset, origem_id, criado_em and the swap
        // columns (received asset, received quantity, market value, destination custody) keep
        // their stored values.
        Conn.Execute("UPDATE cripto_operacao SET tipo=@Tipo, data=@Data, quantidade=@Quantidade, preco_unitario=@PrecoUnitario, custos=@Custos, exchange=@Exchange, "
            + "custodia=@Custodia, pessoa_id=@PessoaId, lancamento_id=@LancamentoId WHERE id=@Id",
            new { o.Tipo, o.Data, o.Quantidade, o.PrecoUnitario, o.Custos, o.Exchange, o.Custodia, o.PessoaId, o.LancamentoId, o.Id });
        // The affected-row count is discarded, so an unknown Id returns o unchanged with no error.
        return o;
    });

    /// <summary>
    /// Returns the rows deleted, which is 0 when the id does not exist.
    /// </summary>
    public int Remover(long id) => Timing.Run("CriptoOperacao.Remover", () => Conn.Execute("DELETE FROM cripto_operacao WHERE id=@id", new { id }));

    public CriptoOperacao Inserir(CriptoOperacao o) => Timing.Run("CriptoOperacao.Inserir", () =>
    {
        // One timestamp serves both the stored criado_em and the returned copy, so they always
        // match.
        var agora = Agora();
        // The INSERT and last_insert_rowid() run in one command on this connection. Any Id or
        // CriadoEm on the input is ignored.
        var id = Conn.ExecuteScalar<long>(
            "INSERT INTO cripto_operacao(cripto_ativo_id,tipo,data,quantidade,preco_unitario,custos,exchange,origem_id,criado_em,custodia,ativo_recebido_id,quantidade_recebida,valor_mercado_permuta,custodia_destino,pessoa_id,lancamento_id) "
            + "VALUES(@CriptoAtivoId,@Tipo,@Data,@Quantidade,@PrecoUnitario,@Custos,@Exchange,@OrigemId,@Agora,@Custodia,@AtivoRecebidoId,@QuantidadeRecebida,@ValorMercadoPermuta,@CustodiaDestino,@PessoaId,@LancamentoId); SELECT last_insert_rowid();",
            new { o.CriptoAtivoId, o.Tipo, o.Data, o.Quantidade, o.PrecoUnitario, o.Custos, o.Exchange, o.OrigemId, Agora = agora, o.Custodia, o.AtivoRecebidoId, o.QuantidadeRecebida, o.ValorMercadoPermuta, o.CustodiaDestino, o.PessoaId, o.LancamentoId });
        // `with` returns a copy carrying the new id, and the input record is left as it was.
        return o with { Id = id, CriadoEm = agora };
    });

    public CriptoOperacao? Obter(long id) => Timing.Run("CriptoOperacao.Obter", () => Conn.QuerySingleOrDefault<CriptoOperacao>($"SELECT {Cols} FROM cripto_operacao WHERE id=@id", new { id }));

    /// <summary>Preenche a custódia de operações cadastradas sem ela (migração). Recusa uma
    /// custódia fora do conjunto padrão. Só quem ainda não tem custódia (nunca sobrescreve uma já informada).</summary>
    public int PreencherCustodiaVazia(long criptoAtivoId, string custodia) => Timing.Run("CriptoOperacao.PreencherCustodiaVazia", () =>
    {
        // Validation runs before the UPDATE, so an unknown custody changes no rows.
        if (!Domain.CustodiaCripto.Existe(custodia))
            throw new ArgumentException($"Custódia '{custodia}' não existe. As possíveis são: {string.Join(", ", Domain.CustodiaCripto.Todas)}.", nameof(custodia));
        // Only NULL is filled, so a row holding an empty string is left as is. Returns the number
        // of rows filled, which is 0 when none were pending.
        return Conn.Execute("UPDATE cripto_operacao SET custodia=@custodia WHERE cripto_ativo_id=@criptoAtivoId AND custodia IS NULL", new { criptoAtivoId, custodia });
    });

    /// <summary>Quantas operações do ativo ainda não têm custódia (migração pendente).</summary>
    public int SemCustodia(long criptoAtivoId) => Timing.Run("CriptoOperacao.SemCustodia",
        () => Conn.ExecuteScalar<int>("SELECT COUNT(*) FROM cripto_operacao WHERE cripto_ativo_id=@criptoAtivoId AND custodia IS NULL", new { criptoAtivoId }));

    /// <summary>
    /// Chronological order, with id breaking ties between operations on the same date so repeated
    /// reads list them the same way.
    /// </summary>
    public IReadOnlyList<CriptoOperacao> PorAtivo(long criptoAtivoId) => Timing.Run("CriptoOperacao.PorAtivo",
        () => Conn.Query<CriptoOperacao>($"SELECT {Cols} FROM cripto_operacao WHERE cripto_ativo_id=@criptoAtivoId ORDER BY data, id", new { criptoAtivoId }).AsList());

    /// <summary>As exchanges já usadas pelo ativo (para o combo de exchange no diálogo).</summary>
    public IReadOnlyList<string> ExchangesDe(long criptoAtivoId) => Timing.Run("CriptoOperacao.ExchangesDe", () => Distintos("exchange", criptoAtivoId));

    /// <summary>As custódias já usadas pelo ativo (para o combo do diálogo de operação).</summary>
    public IReadOnlyList<string> CustodiasDe(long criptoAtivoId) => Timing.Run("CriptoOperacao.CustodiasDe", () => Distintos("custodia", criptoAtivoId));

    // Valores distintos da coluna, sem vazios e sem espaços em volta, em ordem. A comparação é
    // ordinal: valores que diferem só em maiúsculas/minúsculas continuam sendo escolhas distintas.
    private IReadOnlyList<string> Distintos(string coluna, long criptoAtivoId)
    {
        // coluna is spliced into the SQL text, not bound. The only callers pass the fixed names
        // "exchange" and "custodia".
        var valores = Conn.Query<string>($"SELECT {coluna} FROM cripto_operacao WHERE cripto_ativo_id=@criptoAtivoId", new { criptoAtivoId })
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(v => v.Trim())
            .Distinct(StringComparer.Ordinal)
            .OrderBy(v => v, StringComparer.Ordinal);
        // Example: [" x", "x ", "X", null, "  "] gives ["X", "x"], since ordinal order puts
        // uppercase first.
        return valores.ToList();
    }
}
