/*
 * Stores and reads forward-contract rows in the SQLite table termo_contrato through Dapper, with
 * decimal amounts passed as invariant-culture text in both directions. Writes turn decimals into
 * text with Txt and the boolean into 1 or 0. Reads cast the numeric columns to TEXT in ColsTermo,
 * map each row onto the private Linha class, and Linha.Para parses them back into a TermoContrato.
 * Every call runs inside Timing.Run under its own name. The insert, link, lookup and delete
 * methods take an optional transaction so they can join a caller's unit of work, and both list
 * methods order by settlement date, then id.
 */
using Dapper;
using BRABELIX.Data.Domain;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Repositories;

/// <summary>
/// Repositório do termo a termo.
/// </summary>
public sealed class TermoRepository : RepositorioBase
{
    public TermoRepository(SqliteConnection conn, Infra.TimedExecutor? timing = null) : base(conn, timing) { }

    // ---- converters: Decimal↔string no Dapper ----

    private const string ColsTermo =
        "id AS Id, ativo_id AS AtivoId, conta_id AS ContaId, lado AS Lado, "
        + "CAST(quantidade AS TEXT) AS Quantidade, CAST(preco_termo AS TEXT) AS PrecoTermo, "
        + "data_contratacao AS DataContratacao, data_liquidacao AS DataLiquidacao, "
        + "CAST(preco_vista AS TEXT) AS PrecoVista, CAST(custos AS TEXT) AS Custos, "
        + "CAST(irrf AS TEXT) AS Irrf, conjugada AS Conjugada, operacao_id AS OperacaoId, "
        + "origem_id AS OrigemId, criado_em AS CriadoEm";

    /// <summary>
    /// Parses with the invariant culture and Number style, so "1234.50" gives 1234.50; null or
    /// unparsable text yields null instead of throwing, and Para decides whether that becomes 0.
    /// </summary>
    private static decimal? Num(string? s)
        => decimal.TryParse(s, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// Always writes a dot as the decimal separator, whatever the machine's locale, which is the
    /// format Num reads back.
    /// </summary>
    private static string Txt(decimal v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public TermoContrato Inserir(TermoContrato t, SqliteTransaction? tx = null) => Timing.Run("Termo.Inserir", () =>
    {
        // One timestamp is taken so the stored criado_em and the returned record carry the same
        // value.
        var agora = Agora();
        // The INSERT and last_insert_rowid() go in one command on the same connection, so the
        // returned rowid belongs to this row; a null PrecoVista is stored as null, not as text.
        var id = Conn.ExecuteScalar<long>(
            "INSERT INTO termo_contrato(ativo_id,conta_id,lado,quantidade,preco_termo,data_contratacao,data_liquidacao,preco_vista,custos,irrf,conjugada,operacao_id,origem_id,criado_em) "
            + "VALUES(@AtivoId,@ContaId,@Lado,@q,@pt,@DataContratacao,@DataLiquidacao,@pv,@c,@i,@conj,@OperacaoId,@OrigemId,@agora); SELECT last_insert_rowid();",
            new
            {
                t.AtivoId,
                t.ContaId,
                t.Lado,
                q = Txt(t.Quantidade),
                pt = Txt(t.PrecoTermo),
                t.DataContratacao,
                t.DataLiquidacao,
                pv = t.PrecoVista is { } pvv ? Txt(pvv) : (string?)null,
                c = Txt(t.Custos),
                i = Txt(t.Irrf),
                conj = t.Conjugada ? 1 : 0,
                t.OperacaoId,
                t.OrigemId,
                agora
            }, transaction: tx);
        // Returns a copy with the generated id and the written timestamp; the record passed in
        // keeps its old values.
        return t with { Id = id, CriadoEm = agora };
    });

    /// <summary>Liga o termo ao ledger pelo conector (operacao_id).</summary>
    public void LigarOperacao(long termoId, long operacaoId, SqliteTransaction? tx = null) => Timing.Run("Termo.LigarOperacao", () =>
        Conn.Execute("UPDATE termo_contrato SET operacao_id=@o WHERE id=@id",
            new { o = operacaoId, id = termoId }, transaction: tx));

    /// <summary>
    /// Yields null when no row has that id, because Para is only called on a non-null row.
    /// </summary>
    public TermoContrato? PorId(long id, SqliteTransaction? tx = null) => Timing.Run("Termo.PorId", () =>
        Conn.QuerySingleOrDefault<Linha>($"SELECT {ColsTermo} FROM termo_contrato WHERE id=@id", new { id }, transaction: tx)?.Para());

    /// <summary>Remove o termo (a exclusão do casamento fica no serviço).</summary>
    public int Remover(long id, SqliteTransaction? tx = null) => Timing.Run("Termo.Remover", () =>
        Conn.Execute("DELETE FROM termo_contrato WHERE id=@id", new { id }, transaction: tx));

    /// <summary>Todos os termos (ordem de liquidação).</summary>
    public IReadOnlyList<TermoContrato> Todos() => Timing.Run("Termo.Todos", () =>
        Conn.Query<Linha>($"SELECT {ColsTermo} FROM termo_contrato ORDER BY data_liquidacao, id")
            .Select(l => l.Para()).ToList());

    /// <summary>Termos de uma pessoa — por qualquer das suas contas (titularidade cruzada existe).</summary>
    public IReadOnlyList<TermoContrato> DaPessoa(long pessoaId) => Timing.Run("Termo.DaPessoa", () =>
        Conn.Query<Linha>(
                $"SELECT {ColsTermo} FROM termo_contrato WHERE conta_id IN (SELECT id FROM conta WHERE pessoa_id=@p) ORDER BY data_liquidacao, id", new { p = pessoaId })
            .Select(l => l.Para()).ToList());

    /// <summary>Linha crua — decimal/bool vêm como string/inteiro do banco.</summary>
    private sealed class Linha
    {
        public long Id { get; set; }
        public long AtivoId { get; set; }
        public long? ContaId { get; set; }
        public string Lado { get; set; } = "";
        public string Quantidade { get; set; } = "0";
        public string PrecoTermo { get; set; } = "0";
        public string DataContratacao { get; set; } = "";
        public string DataLiquidacao { get; set; } = "";
        public string? PrecoVista { get; set; }
        public string Custos { get; set; } = "0";
        public string Irrf { get; set; } = "0";
        /// <summary>
        /// Held as long because SQLite returns integer columns as 64-bit values; Para turns it into
        /// a bool.
        /// </summary>
        public long Conjugada { get; set; }
        public long? OperacaoId { get; set; }
        public long? OrigemId { get; set; }
        public string CriadoEm { get; set; } = "";

        /// <summary>
        /// Empty or unparsable text becomes 0 for the required amounts, while PrecoVista stays
        /// null; any nonzero Conjugada counts as true, so a stored 2 reads as true.
        /// </summary>
        public TermoContrato Para() => new(
            Id, AtivoId, ContaId, Lado,
            Num(Quantidade) ?? 0, Num(PrecoTermo) ?? 0, DataContratacao, DataLiquidacao,
            Num(PrecoVista), Num(Custos) ?? 0, Num(Irrf) ?? 0, Conjugada != 0,
            OperacaoId, OrigemId, CriadoEm);
    }
}
