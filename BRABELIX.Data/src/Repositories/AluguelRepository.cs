/*
 * Stores rental contracts as aluguel_contrato rows in SQLite through Dapper and links operacao
 * rows to them, running every call inside Timing.Run under a named label. Decimal amounts are
 * written as invariant-culture text and read back by casting columns to TEXT, then parsed into
 * decimal, so values never pass through a double on the .NET side. Reads land in the private row
 * classes Linha and LinhaOp, whose Para methods build the domain records. Marcar sets or clears an
 * operation's link, Operacoes lists linked operations, and TemAluguel reports whether operacao has
 * the link column at all.
 */
using System.Data;
using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Repositories;

public sealed class AluguelRepository : RepositorioBase
{
    public AluguelRepository(SqliteConnection conn, BRABELIX.Data.Infra.TimedExecutor timing = null) : base(conn, timing) { }

    /// <summary>
    /// Parses with the invariant culture and allows an exponent, so "1.5E-3" gives 0.0015; any text
    /// that fails to parse yields null, which every caller here replaces with 0.
    /// </summary>
    private static decimal? Num(string s) =>
        decimal.TryParse(s, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var v) ? v : null;
    /// <summary>
    /// Always uses a dot as the decimal separator whatever the thread culture, e.g. 1234.5m becomes
    /// "1234.5", matching what Num expects on the way back.
    /// </summary>
    private static string Txt(decimal v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Runs the INSERT and last_insert_rowid() in one command so the id comes from this insert on
    /// this connection; returns a copy with Id and CriadoEm set and leaves the input record
    /// unchanged. With Microsoft.Data.Sqlite, tx must be passed when the connection has a pending
    /// transaction.
    /// </summary>
    public AluguelContrato Inserir(AluguelContrato a, SqliteTransaction tx = null) => Timing.Run("Aluguel.Inserir", () =>
    {
        // One timestamp is both stored and returned, so the record matches the row.
        var agora = Agora();
        var id = Dapper.SqlMapper.ExecuteScalar<long>(Conn,
            @"INSERT INTO aluguel_contrato(ativo_id,conta_id,lado,quantidade,data_inicio,data_fim,taxa,remuneracao_bruta,ir_fonte,custos,origem_id,criado_em)
              VALUES(@AtivoId,@ContaId,@Lado,@q,@DataInicio,@DataFim,@t,@b,@i,@c,@OrigemId,@agora); SELECT last_insert_rowid();",
            new { a.AtivoId, a.ContaId, a.Lado, q = Txt(a.Quantidade), a.DataInicio, a.DataFim, t = Txt(a.Taxa),
                  b = Txt(a.RemuneracaoBruta), i = Txt(a.IrFonte), c = Txt(a.Custos), a.OrigemId, agora }, tx);
        return a with { Id = id, CriadoEm = agora };
    });

    private const string ColsAluguel =
        "id AS Id, ativo_id AS AtivoId, conta_id AS ContaId, lado AS Lado, CAST(quantidade AS TEXT) AS Quantidade, " +
        "data_inicio AS DataInicio, data_fim AS DataFim, CAST(taxa AS TEXT) AS Taxa, CAST(remuneracao_bruta AS TEXT) AS RemuneracaoBruta, " +
        "CAST(ir_fonte AS TEXT) AS IrFonte, CAST(custos AS TEXT) AS Custos, origem_id AS OrigemId, criado_em AS CriadoEm";

    /// <summary>
    /// Returns null when no row has this id; the ?. skips Para in that case.
    /// </summary>
    public AluguelContrato PorId(long id, SqliteTransaction tx = null) => Timing.Run("Aluguel.PorId", () =>
        Dapper.SqlMapper.QuerySingleOrDefault<Linha>(Conn, "SELECT id AS Id, ativo_id AS AtivoId, conta_id AS ContaId, lado AS Lado, CAST(quantidade AS TEXT) AS Quantidade, " +
        "data_inicio AS DataInicio, data_fim AS DataFim, CAST(taxa AS TEXT) AS Taxa, CAST(remuneracao_bruta AS TEXT) AS RemuneracaoBruta, " +
        "CAST(ir_fonte AS TEXT) AS IrFonte, CAST(custos AS TEXT) AS Custos, origem_id AS OrigemId, criado_em AS CriadoEm FROM aluguel_contrato WHERE id=@id", new { id }, tx)?.Para());

    /// <summary>
    /// Returns the number of rows deleted, 0 when the id does not exist.
    /// </summary>
    public int Remover(long id, SqliteTransaction tx = null) => Timing.Run("Aluguel.Remover", () =>
        Dapper.SqlMapper.Execute(Conn, "DELETE FROM aluguel_contrato WHERE id=@id", new { id }, tx));

    /// <summary>
    /// Orders by data_inicio and then by id, so contracts starting on the same date keep a stable
    /// order.
    /// </summary>
    public IReadOnlyList<AluguelContrato> Todos() => Timing.Run("Aluguel.Todos", () =>
        Dapper.SqlMapper.Query<Linha>(Conn, "SELECT id AS Id, ativo_id AS AtivoId, conta_id AS ContaId, lado AS Lado, CAST(quantidade AS TEXT) AS Quantidade, " +
        "data_inicio AS DataInicio, data_fim AS DataFim, CAST(taxa AS TEXT) AS Taxa, CAST(remuneracao_bruta AS TEXT) AS RemuneracaoBruta, " +
        "CAST(ir_fonte AS TEXT) AS IrFonte, CAST(custos AS TEXT) AS Custos, origem_id AS OrigemId, criado_em AS CriadoEm FROM aluguel_contrato ORDER BY data_inicio, id").Select(l => l.Para()).ToList());

    /// <summary>
    /// Matches contracts through their account's pessoa_id; a contract with a null conta_id never
    /// matches the IN test.
    /// </summary>
    public IReadOnlyList<AluguelContrato> DaPessoa(long pessoaId) => Timing.Run("Aluguel.DaPessoa", () =>
        Dapper.SqlMapper.Query<Linha>(Conn, "SELECT id AS Id, ativo_id AS AtivoId, conta_id AS ContaId, lado AS Lado, CAST(quantidade AS TEXT) AS Quantidade, " +
        "data_inicio AS DataInicio, data_fim AS DataFim, CAST(taxa AS TEXT) AS Taxa, CAST(remuneracao_bruta AS TEXT) AS RemuneracaoBruta, " +
        "CAST(ir_fonte AS TEXT) AS IrFonte, CAST(custos AS TEXT) AS Custos, origem_id AS OrigemId, criado_em AS CriadoEm FROM aluguel_contrato WHERE conta_id IN (SELECT id FROM conta WHERE pessoa_id=@p) ORDER BY data_inicio, id", new { p = pessoaId }).Select(l => l.Para()).ToList());

    /// <summary>
    /// Dapper target for contract rows; numeric columns arrive as text and Para converts each
    /// through Num, using 0 for text that does not parse.
    /// </summary>
    private sealed class Linha
    {
        public long Id { get; set; }
        public long AtivoId { get; set; }
        public long? ContaId { get; set; }
        public string Lado { get; set; } = "";
        public string Quantidade { get; set; } = "0";
        public string DataInicio { get; set; } = "";
        public string? DataFim { get; set; }
        public string Taxa { get; set; } = "0";
        public string RemuneracaoBruta { get; set; } = "0";
        public string IrFonte { get; set; } = "0";
        public string Custos { get; set; } = "0";
        public long? OrigemId { get; set; }
        public string CriadoEm { get; set; } = "";
        public AluguelContrato Para() => new(Id, AtivoId, ContaId, Lado, Num(Quantidade) ?? 0, DataInicio, DataFim,
            Num(Taxa) ?? 0, Num(RemuneracaoBruta) ?? 0, Num(IrFonte) ?? 0, Num(Custos) ?? 0, OrigemId, CriadoEm);
    }

    /// <summary>
    /// Dapper target for an operacao row joined to its contract link; Para wraps an Operacao
    /// together with its AluguelId.
    /// </summary>
    private sealed class LinhaOp
    {
        public long AluguelId { get; set; }
        public long Id { get; set; }
        public long AtivoId { get; set; }
        public long? ContaId { get; set; }
        public string Tipo { get; set; } = "";
        public string Data { get; set; } = "";
        public string Quantidade { get; set; } = "0";
        public string PrecoUnitario { get; set; } = "0";
        public string Custos { get; set; } = "0";
        public string Irrf { get; set; } = "0";
        public long? OrigemId { get; set; }
        public long NaoDayTrade { get; set; }
        public string CriadoEm { get; set; } = "";
        /// <summary>
        /// NaoDayTrade is read as an integer, and any nonzero value becomes true.
        /// </summary>
        public OperacaoDoAluguel Para() => new(AluguelId, new Operacao(Id, AtivoId, ContaId, Tipo, Data,
            Num(Quantidade) ?? 0, Num(PrecoUnitario) ?? 0, Num(Custos) ?? 0, OrigemId, CriadoEm, Num(Irrf) ?? 0, NaoDayTrade != 0));
    }

    private const string ColsOp =
        "o.aluguel_id AS AluguelId, o.id AS Id, o.ativo_id AS AtivoId, o.conta_id AS ContaId, o.tipo AS Tipo, " +
        "o.data AS Data, CAST(o.quantidade AS TEXT) AS Quantidade, CAST(o.preco_unitario AS TEXT) AS PrecoUnitario, " +
        "CAST(o.custos AS TEXT) AS Custos, CAST(o.irrf AS TEXT) AS Irrf, o.origem_id AS OrigemId, o.nao_day_trade AS NaoDayTrade, o.criado_em AS CriadoEm";

    /// <summary>
    /// Passing null for aluguelId clears the link; returns the number of rows updated, 0 when the
    /// operation id is unknown.
    /// </summary>
    public int Marcar(long operacaoId, long? aluguelId, SqliteTransaction tx = null) => Timing.Run("Aluguel.Marcar", () =>
        Dapper.SqlMapper.Execute(Conn, "UPDATE operacao SET aluguel_id=@a WHERE id=@id", new { a = aluguelId, id = operacaoId }, tx));

    /// <summary>
    /// Returns only operations that have a contract link, ordered by date and then by id.
    /// </summary>
    public IReadOnlyList<OperacaoDoAluguel> Operacoes(SqliteTransaction tx = null) => Timing.Run("Aluguel.Operacoes", () =>
        Dapper.SqlMapper.Query<LinhaOp>(Conn, "SELECT o.aluguel_id AS AluguelId, o.id AS Id, o.ativo_id AS AtivoId, o.conta_id AS ContaId, o.tipo AS Tipo, " +
        "o.data AS Data, CAST(o.quantidade AS TEXT) AS Quantidade, CAST(o.preco_unitario AS TEXT) AS PrecoUnitario, " +
        "CAST(o.custos AS TEXT) AS Custos, CAST(o.irrf AS TEXT) AS Irrf, o.origem_id AS OrigemId, o.nao_day_trade AS NaoDayTrade, o.criado_em AS CriadoEm FROM operacao o WHERE o.aluguel_id IS NOT NULL ORDER BY o.data, o.id", transaction: tx).Select(l => l.Para()).ToList());

    /// <summary>
    /// Collects ids of this asset's operations linked to contracts whose lado is 'tomador',
    /// returned as a set for membership checks; empty when there are none.
    /// </summary>
    public IReadOnlySet<long> IdsDoTomador(long ativoId) => Timing.Run("Aluguel.IdsDoTomador", () =>
        Dapper.SqlMapper.Query<long>(Conn, "SELECT o.id FROM operacao o JOIN aluguel_contrato a ON a.id=o.aluguel_id WHERE o.ativo_id=@ativoId AND a.lado='tomador'", new { ativoId }).ToHashSet());

    public static bool TemAluguel(SqliteConnection conn)
    {
        try { return Dapper.SqlMapper.ExecuteScalar<long>(conn,"SELECT COUNT(*) FROM pragma_table_info('operacao') WHERE name='aluguel_id'") > 0; }
        catch (SqliteException) { return false; }
    }
}

/// <summary>
/// Positional record of ids and display strings; Valor is kept as text rather than decimal.
/// </summary>
public sealed record LinhaARevisar(long Id, string Data, string Descricao, string Valor, long ContaId, string Conta,
    long? CategoriaId, string Categoria, long? TransferenciaId, string OutraConta, string TipoDaConta);
