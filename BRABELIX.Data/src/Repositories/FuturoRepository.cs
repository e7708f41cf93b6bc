/*
 * Persists futures contracts and their operations in futuro_contrato and futuro_operacao, keeping
 * decimal values as exact text. Values are written through Txt and read back from columns cast to
 * TEXT into private row classes, whose Para methods parse them with Num and build the domain
 * records. GarantirContrato finds a contract by its normalized code and then updates or inserts
 * it, and its id is what operations reference in contrato_id. Lookup, GarantirContrato and Inserir
 * accept an optional transaction that is passed through to every command they run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Repositories;

/// <summary>
/// Futuros (B3) — contratos e operações em modelo próprio. Dinheiro e quantidade
/// são texto decimal exato; origem_id referencia um trade da Renda Variável.
/// </summary>
public sealed class FuturoRepository : RepositorioBase
{
    /// <summary>
    /// Numeric columns are cast to TEXT so that Dapper fills the string properties of the row
    /// classes and no decimal value goes through a floating-point conversion.
    /// </summary>
    private const string ColsContrato = "id AS Id, codigo AS Codigo, raiz AS Raiz, vencimento AS Vencimento, CAST(multiplicador AS TEXT) AS Multiplicador, linha AS Linha, criado_em AS CriadoEm";
    private const string ColsOp = "id AS Id, contrato_id AS ContratoId, conta_id AS ContaId, tipo AS Tipo, data AS Data, CAST(quantidade AS TEXT) AS Quantidade, CAST(preco AS TEXT) AS Preco, CAST(custos AS TEXT) AS Custos, CAST(irrf AS TEXT) AS Irrf, origem_id AS OrigemId, nao_day_trade AS NaoDayTrade, criado_em AS CriadoEm";

    /// <summary>
    /// Row shape for futuro_contrato. Para converts the text multiplier, and a value that cannot be
    /// parsed becomes 0 instead of throwing.
    /// </summary>
    private sealed class LinhaContrato
    {
        public long Id { get; set; }
        public string Codigo { get; set; } = "";
        public string Raiz { get; set; } = "";
        public string? Vencimento { get; set; }
        public string Multiplicador { get; set; } = "0";
        public string Linha { get; set; } = "outros";
        public string CriadoEm { get; set; } = "";
        public FuturoContrato Para() => new(Id, Codigo, Raiz, Vencimento, Num(Multiplicador).GetValueOrDefault(), Linha, CriadoEm);
    }

    /// <summary>
    /// Row shape for futuro_operacao. Amounts parse the same way as the multiplier, and the integer
    /// flag nao_day_trade becomes true for any nonzero value.
    /// </summary>
    private sealed class LinhaOp
    {
        public long Id { get; set; }
        public long ContratoId { get; set; }
        public long? ContaId { get; set; }
        public string Tipo { get; set; } = "";
        public string Data { get; set; } = "";
        public string Quantidade { get; set; } = "0";
        public string Preco { get; set; } = "0";
        public string Custos { get; set; } = "0";
        public string Irrf { get; set; } = "0";
        public long? OrigemId { get; set; }
        public long NaoDayTrade { get; set; }
        public string CriadoEm { get; set; } = "";
        public FuturoOperacao Para() => new(Id, ContratoId, ContaId, Tipo, Data,
            Num(Quantidade).GetValueOrDefault(), Num(Preco).GetValueOrDefault(), Num(Custos).GetValueOrDefault(), Num(Irrf).GetValueOrDefault(),
            OrigemId, NaoDayTrade != 0, CriadoEm);
    }

    public FuturoRepository(SqliteConnection conn, TimedExecutor? timing = null) : base(conn, timing) { }

    /// <summary>
    /// NumberStyles.Number accepts a sign, a decimal point and thousands separators under the
    /// invariant culture, so "1,234.5" parses as 1234.5, while null or unparseable text gives null.
    /// </summary>
    private static decimal? Num(string? s) => decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;
    private static string Txt(decimal v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>Contrato pelo código (ex.: "WINQ26"); null se não existe.</summary>
    public FuturoContrato? ContratoPorCodigo(string codigo, SqliteTransaction? tx = null) =>
        Timing.Run("Futuro.ContratoPorCodigo", () =>
            Conn.QuerySingleOrDefault<LinhaContrato>("SELECT " + ColsContrato + " FROM futuro_contrato WHERE codigo=@c", new { c = codigo.Trim().ToUpperInvariant() }, tx)?.Para());

    public IReadOnlyList<FuturoContrato> Contratos() => Timing.Run("Futuro.Contratos", () =>
        (IReadOnlyList<FuturoContrato>)Conn.Query<LinhaContrato>("SELECT " + ColsContrato + " FROM futuro_contrato ORDER BY codigo").Select(l => l.Para()).ToList());

    /// <summary>
    /// Garante o contrato; se já existe e o multiplicador mudou, atualiza
    /// (o efetivo governa). Devolve o contrato e se o multiplicador
    /// divergiu do informado na operação.
    /// </summary>
    public (FuturoContrato Contrato, bool MultiplicadorDivergente) GarantirContrato(FuturoContrato c, SqliteTransaction? tx = null) =>
        Timing.Run("Futuro.GarantirContrato", () =>
        {
            // The lookup trims and uppercases the code, so " winq26" finds the row stored as
            // "WINQ26".
            var achado = ContratoPorCodigo(c.Codigo, tx);
            if (achado is not null)
            {
                // The comparison uses the stored multiplier from before the update, so the flag
                // reports whether the value given by the caller differed from the one on record.
                var divergente = achado.Multiplicador != c.Multiplicador;
                // Multiplier and linha are always overwritten, vencimento changes only when the
                // new value is non-null because of COALESCE, and raiz is never updated.
                Conn.Execute("UPDATE futuro_contrato SET multiplicador=@m, linha=@l, vencimento=COALESCE(@v, vencimento) WHERE id=@id",
                    new { m = Txt(c.Multiplicador), l = c.Linha, v = c.Vencimento, id = achado.Id }, tx);
                // The row is read again, inside the same transaction, so the returned contract
                // carries the values now stored rather than the caller's input.
                return (ContratoPorCodigo(c.Codigo, tx)!, divergente);
            }
            var agora = Agora();
            // The code is normalized the same way as in the lookup, so later calls with any casing
            // or padding find this row.
            var codigo = c.Codigo.Trim().ToUpperInvariant();
            var id = Conn.ExecuteScalar<long>(
                "INSERT INTO futuro_contrato(codigo,raiz,vencimento,multiplicador,linha,criado_em) VALUES(@Codigo,@Raiz,@Vencimento,@m,@Linha,@agora); SELECT last_insert_rowid();",
                new { Codigo = codigo, c.Raiz, c.Vencimento, m = Txt(c.Multiplicador), c.Linha, agora }, tx);
            // A newly created contract never counts as divergent.
            return (c with { Id = id, Codigo = codigo, CriadoEm = agora }, false);
        });

    public FuturoOperacao Inserir(FuturoOperacao o, SqliteTransaction? tx = null) => Timing.Run("Futuro.Inserir", () =>
    {
        var agora = Agora();
        // The boolean is stored as 1 or 0, and the amounts are stored as invariant text.
        var id = Conn.ExecuteScalar<long>(
            "INSERT INTO futuro_operacao(contrato_id,conta_id,tipo,data,quantidade,preco,custos,irrf,origem_id,nao_day_trade,criado_em) " +
            "VALUES(@ContratoId,@ContaId,@Tipo,@Data,@q,@p,@c,@i,@OrigemId,@n,@agora); SELECT last_insert_rowid();",
            new { o.ContratoId, o.ContaId, o.Tipo, o.Data, q = Txt(o.Quantidade), p = Txt(o.Preco), c = Txt(o.Custos), i = Txt(o.Irrf), o.OrigemId, n = o.NaoDayTrade ? 1 : 0, agora }, tx);
        return o with { Id = id, CriadoEm = agora };
    });

    /// <summary>
    /// This runs without a transaction and returns the number of rows deleted.
    /// </summary>
    public int Remover(long operacaoId) => Timing.Run("Futuro.Remover", () =>
        Conn.Execute("DELETE FROM futuro_operacao WHERE id=@id", new { id = operacaoId }));

    /// <summary>
    /// The list is ordered by the text of data and then by id, so operations on the same date keep
    /// their insertion order.
    /// </summary>
    public IReadOnlyList<FuturoOperacao> Operacoes() => Timing.Run("Futuro.Operacoes", () =>
        (IReadOnlyList<FuturoOperacao>)Conn.Query<LinhaOp>("SELECT " + ColsOp + " FROM futuro_operacao ORDER BY data, id").Select(l => l.Para()).ToList());

    /// <summary>Operações que envolvem a pessoa (via conta) — PS-030.</summary>
    public IReadOnlyList<FuturoOperacao> OperacoesDaPessoa(long pessoaId) => Timing.Run("Futuro.OperacoesDaPessoa", () =>
        (IReadOnlyList<FuturoOperacao>)Conn.Query<LinhaOp>(
            "SELECT " + ColsOp + " FROM futuro_operacao WHERE conta_id IN (SELECT id FROM conta WHERE pessoa_id=@p) ORDER BY data, id",
            new { p = pessoaId }).Select(l => l.Para()).ToList());
}
