using System.Globalization;
using System.Text.Json;
using Dapper;
using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Repositories;

/// <summary>
/// Repositório de OPÇÕES (port Delphi). Valores monetários como TEXT invariante (padrão do repositório).
/// </summary>
public sealed class OpcaoRepository : RepositorioBase
{
    public OpcaoRepository(Microsoft.Data.Sqlite.SqliteConnection conn, Infra.TimedExecutor? timing = null)
        : base(conn, timing) { }

    // TEXT->decimal tolerante, espelhando RepositorioBase.Num (privado) para não depender de assinatura interna.
    static decimal? Num(string? s)
        => decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;
    /// <summary>
    /// Invariant formatting keeps the dot separator and the scale, so 3.50m is stored as "3.50".
    /// Null stays null so COALESCE and NULL checks still work.
    /// </summary>
    static string? Txt(decimal? v) => v?.ToString(CultureInfo.InvariantCulture);

    // CAST(... AS TEXT) nos selects de decimal: o Dapper mapeia com fidelidade (Txt/Num aceitam string).
    // Sem isso o REAL era convertido internamente pelo provedor (3,0 -> 3) e Num nunca via o ponto -> NULL.
    const string ColsSerie =
        "id AS Id, codigo AS Codigo, objeto AS Objeto, tipo AS Tipo, CAST(strike AS TEXT) AS Strike, "
        + "vencimento AS Vencimento, criado_em AS CriadoEm, vencimento_sugerido AS VencimentoSugerido";
    const string ColsOp =
        "id AS Id, serie_id AS SerieId, conta_id AS ContaId, tipo AS Tipo, data AS Data, "
        + "CAST(quantidade AS TEXT) AS Quantidade, CAST(premio AS TEXT) AS Premio, "
        + "CAST(custos AS TEXT) AS Custos, CAST(irrf AS TEXT) AS Irrf, origem_id AS OrigemId, "
        + "operacao_acao_id AS OperacaoAcaoId, CAST(ajuste_premio AS TEXT) AS AjustePremio, criado_em AS CriadoEm";

    /// <summary>Série pelo código (case-insensitive) ou null.</summary>
    public OpcaoSerie? SeriePorCodigo(string codigo) => Timing.Run("Opcao.SeriePorCodigo", () =>
        Conn.QuerySingleOrDefault<LinhaSerie>($"SELECT {ColsSerie} FROM opcao_serie WHERE codigo=@c",
            new { c = codigo.Trim().ToUpperInvariant() })?.Para());

    public IReadOnlyList<OpcaoSerie> Series() => Timing.Run("Opcao.Series", () =>
        Conn.Query<LinhaSerie>($"SELECT {ColsSerie} FROM opcao_serie ORDER BY codigo").Select(l => l.Para()).ToList());

    /// <summary>Upsert por código (UNIQUE) COALESCE-preservando campos já informados (strike/vencimento/objeto).</summary>
    public OpcaoSerie GarantirSerie(OpcaoSerie s) => Timing.Run("Opcao.GarantirSerie", () =>
    {
        var existente = SeriePorCodigo(s.Codigo);
        if (existente is not null)
        {
            // COALESCE fills strike and the two dates only where they are still NULL. Values
            // already stored win over the incoming ones, and a null input never clears a column.
            Conn.Execute(
                "UPDATE opcao_serie SET strike = COALESCE(strike, @k), "
                + "vencimento = COALESCE(vencimento, @v), vencimento_sugerido = COALESCE(vencimento_sugerido, @vs), "
                + "objeto = CASE WHEN length(objeto) = 4 AND length(@o) > 4 THEN @o ELSE objeto END WHERE id=@id",
                new { k = Txt(s.Strike), v = s.Vencimento, vs = s.VencimentoSugerido, o = s.Objeto, id = existente.Id });
            // Reads the row again so the caller gets the merged result, not its own input. Fields
            // sent but ignored by COALESCE do not come back.
            return SeriePorCodigo(s.Codigo)!;
        }

        var agora = Agora();
        var id = Conn.ExecuteScalar<long>(
            "INSERT INTO opcao_serie(codigo,objeto,tipo,strike,vencimento,vencimento_sugerido,criado_em) "
            + "VALUES(@Codigo,@Objeto,@Tipo,@k,@Vencimento,@VencimentoSugerido,@agora); SELECT last_insert_rowid();",
            new { s.Codigo, s.Objeto, s.Tipo, k = Txt(s.Strike), s.Vencimento, s.VencimentoSugerido, agora });
        // Returns the input with the new id and timestamp. Nothing is read back, so the values are
        // exactly what was sent.
        return s with { Id = id, CriadoEm = agora };
    });

    /// <summary>Informa o vencimento real (saneia as páginas de data eleita, F5).</summary>
    public bool InformarVencimento(long serieId, string vencimentoIso) => Timing.Run("Opcao.InformarVencimento", () =>
        Conn.Execute("UPDATE opcao_serie SET vencimento=@v WHERE id=@id", new { v = vencimentoIso, id = serieId }) > 0);

    public OpcaoOperacao Inserir(OpcaoOperacao o) => Timing.Run("Opcao.Inserir", () =>
    {
        var agora = Agora();
        var id = Conn.ExecuteScalar<long>(
            "INSERT INTO opcao_operacao(serie_id,conta_id,tipo,data,quantidade,premio,custos,irrf,origem_id,operacao_acao_id,ajuste_premio,criado_em) "
            + "VALUES(@SerieId,@ContaId,@Tipo,@Data,@q,@p,@c,@i,@OrigemId,@OperacaoAcaoId,@a,@agora); SELECT last_insert_rowid();",
            new { o.SerieId, o.ContaId, o.Tipo, o.Data, q = Txt(o.Quantidade), p = Txt(o.Premio), c = Txt(o.Custos),
                  i = Txt(o.Irrf), o.OrigemId, o.OperacaoAcaoId, a = Txt(o.AjustePremio), agora });
        return o with { Id = id, CriadoEm = agora };
    });

    /// <summary>
    /// Ordering by id after data keeps same-day trades in insertion order.
    /// </summary>
    public IReadOnlyList<OpcaoOperacao> Operacoes() => Timing.Run("Opcao.Operacoes", () =>
        Conn.Query<LinhaOp>($"SELECT {ColsOp} FROM opcao_operacao ORDER BY data, id").Select(l => l.Para()).ToList());

    /// <summary>
    /// Rows with a null conta_id never match the subquery, so they only show up in Operacoes.
    /// </summary>
    public IReadOnlyList<OpcaoOperacao> OperacoesDaPessoa(long pessoaId) => Timing.Run("Opcao.OperacoesDaPessoa", () =>
        Conn.Query<LinhaOp>(
            $"SELECT {ColsOp} FROM opcao_operacao WHERE conta_id IN (SELECT id FROM conta WHERE pessoa_id=@p) ORDER BY data, id",
            new { p = pessoaId }).Select(l => l.Para()).ToList());

    /// <summary>
    /// Overwrites the adjustment, it does not add to it. An unknown id changes nothing and raises
    /// no error.
    /// </summary>
    public void GravarAjuste(long opcaoOperacaoId, decimal ajuste) => Timing.Run("Opcao.GravarAjuste", () =>
        Conn.Execute("UPDATE opcao_operacao SET ajuste_premio=@a WHERE id=@id", new { a = Txt(ajuste), id = opcaoOperacaoId }));

    private sealed class LinhaSerie
    {
        public long Id { get; set; }
        public string Codigo { get; set; } = "";
        public string Objeto { get; set; } = "";
        public string Tipo { get; set; } = "";
        public string? Strike { get; set; }
        public string? Vencimento { get; set; }
        public string CriadoEm { get; set; } = "";
        public string? VencimentoSugerido { get; set; }
        public OpcaoSerie Para() => new(Id, Codigo, Objeto, Tipo, Num(Strike), Vencimento, CriadoEm, VencimentoSugerido);
    }

    private sealed class LinhaOp
    {
        public long Id { get; set; }
        public long SerieId { get; set; }
        public long? ContaId { get; set; }
        public string Tipo { get; set; } = "";
        public string Data { get; set; } = "";
        public string Quantidade { get; set; } = "0";
        public string Premio { get; set; } = "0";
        public string Custos { get; set; } = "0";
        public string Irrf { get; set; } = "0";
        public long? OrigemId { get; set; }
        public long? OperacaoAcaoId { get; set; }
        public string AjustePremio { get; set; } = "0";
        public string CriadoEm { get; set; } = "";
        /// <summary>
        /// A NULL or unparsable amount becomes 0 here, while a missing strike stays null in
        /// LinhaSerie.
        /// </summary>
        public OpcaoOperacao Para() => new(Id, SerieId, ContaId, Tipo, Data, Num(Quantidade) ?? 0m, Num(Premio) ?? 0m,
            Num(Custos) ?? 0m, Num(Irrf) ?? 0m, OrigemId, OperacaoAcaoId, Num(AjustePremio) ?? 0m, CriadoEm);
    }
}

/// <summary>
/// Devolve os INTERVALOS
/// <c>[ArquivadaEm, ReativadaEm)</c> em que uma conta esteve arquivada, por gestor.
/// É o insumo do recorte temporal: um movimento só vale para o gestor se a data
/// dele cair fora de TODOS os intervalos da conta.
/// </summary>
/// <param name="ArquivadaEm">Início do intervalo (data ISO); nulo ⇒ desde o início dos tempos.</param>
/// <param name="ReativadaEm">Fim do intervalo (data ISO, exclusivo); NULL ⇒ ainda arquivada hoje.</param>
public sealed record VidaDaConta(string? ArquivadaEm, string? ReativadaEm);
