using System.Globalization;
using Dapper;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Repositories;

/// <summary>Bens de que o usuário informou o grupo e código da Receita e a discriminação, com a
/// situação (valor) de cada bem por ano.</summary>
public sealed class BemPorCodigoRepository(SqliteConnection conn, TimedExecutor? timing = null) : RepositorioBase(conn, timing)
{
    /// <summary>
    /// Aliases map the snake_case columns onto the record's property names for Dapper. A column
    /// added here needs a matching record parameter.
    /// </summary>
    private const string Cols =
        "id AS Id, pessoa_id AS PessoaId, grupo_codigo AS GrupoCodigo, " +
        "pais AS Pais, documento AS Documento, discriminacao AS Discriminacao, " +
        "origem_id AS OrigemId, criado_em AS CriadoEm, " +
        "ativo_id AS AtivoId, data_prevista AS DataPrevista, previsto_id AS PrevistoId, " +
        "classificacao AS Classificacao, regime AS Regime, data_saida AS DataSaida, bem_id AS BemId";

    /// <summary>
    /// Reads check this first so that a database without the table yields empty results instead of
    /// a SQL error. Writes do not check it and fail if the table is missing.
    /// </summary>
    public bool Existe() => Conn.ExecuteScalar<long>(
        "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='bem_por_codigo'") > 0;

    public BemPorCodigo Inserir(BemPorCodigo b) => Timing.Run("BemPorCodigo.Inserir", () =>
    {
        var agora = Agora();
        // last_insert_rowid runs on the same connection right after the insert, so it returns this
        // row's id.
        var id = Conn.ExecuteScalar<long>(
            """
            INSERT INTO bem_por_codigo(pessoa_id, grupo_codigo, pais, documento, discriminacao, origem_id,
                                       criado_em)
            VALUES(@PessoaId, @GrupoCodigo, @Pais, @Documento, @Discriminacao, @OrigemId, @agora);
            SELECT last_insert_rowid();
            """, new { b.PessoaId, b.GrupoCodigo, b.Pais, b.Documento, b.Discriminacao, b.OrigemId, agora });
        // The returned copy carries the new id and the timestamp that was stored. The caller's
        // record keeps id 0 and an empty CriadoEm.
        return b with { Id = id, CriadoEm = agora };
    });

    public IReadOnlyList<BemPorCodigo> Listar() => Timing.Run<List<BemPorCodigo>>("BemPorCodigo.Listar", () =>
        !Existe() ? [] : [ .. Conn.Query<BemPorCodigo>(
            $"SELECT {Cols} FROM bem_por_codigo ORDER BY grupo_codigo, id") ]);

    /// <summary>
    /// Returns null both when the table is absent and when the id is unknown.
    /// </summary>
    public BemPorCodigo? Obter(long id) => Timing.Run("BemPorCodigo.Obter", () =>
        !Existe() ? null : Conn.QuerySingleOrDefault<BemPorCodigo?>(
            $"SELECT {Cols} FROM bem_por_codigo WHERE id=@id", new { id }));

    public BemPorCodigo? Igual(long? pessoaId, string grupoECodigo, string pais, string discriminacao) =>
        Timing.Run("BemPorCodigo.Igual", () => !Existe() ? null : Conn.QueryFirstOrDefault<BemPorCodigo?>(
            $"SELECT {Cols} FROM bem_por_codigo WHERE pessoa_id IS @pessoaId " +
            "AND grupo_codigo=@grupoECodigo AND pais=@pais " +
            "AND lower(trim(discriminacao))=lower(trim(@discriminacao)) ORDER BY id",
            new { pessoaId, grupoECodigo, pais, discriminacao }));

    // --- Situação do bem por ano.

    /// <summary>Põe (ou substitui) o valor da situação do bem no ano.</summary>
    public void DefinirSituacao(long itemId, int ano, decimal valor) => Timing.Run("BemPorCodigo.DefinirSituacao", () =>
        Conn.Execute(
            "INSERT INTO bem_por_codigo_situacao(item_id, ano, valor) VALUES(@itemId, @ano, @v) " +
            "ON CONFLICT(item_id, ano) DO UPDATE SET valor=excluded.valor",
            new { itemId, ano, v = valor.ToString(CultureInfo.InvariantCulture) }));

    /// <summary>
    /// Deleting a year that has no value affects no rows and raises no error.
    /// </summary>
    public void RemoverSituacao(long itemId, int ano) => Timing.Run("BemPorCodigo.RemoverSituacao", () =>
        Conn.Execute("DELETE FROM bem_por_codigo_situacao WHERE item_id=@itemId AND ano=@ano",
            new { itemId, ano }));

    /// <summary>Todas as situações lançadas: (item, ano) → valor.</summary>
    public IReadOnlyDictionary<(long ItemId, int Ano), decimal> Situacoes() => Timing.Run("BemPorCodigo.Situacoes", () =>
        !Existe() ? [] : Conn.Query<(long ItemId, long Ano, string Valor)>(
                "SELECT item_id, ano, valor FROM bem_por_codigo_situacao")
            .ToDictionary(
                x => (x.ItemId, (int)x.Ano),
                x => decimal.Parse(x.Valor, NumberStyles.Number, CultureInfo.InvariantCulture)));

    /// <summary>
    /// Deleting an id that does not exist still commits and does nothing.
    /// </summary>
    public void Excluir(long id) => Timing.Run("BemPorCodigo.Excluir", () =>
    {
        // Both deletes share one transaction, so the yearly values and the asset go together; if
        // either fails, nothing is removed.
        using var tx = Conn.BeginTransaction();
        // Yearly values go first so that no situation row is left pointing at an asset that no
        // longer exists.
        Conn.Execute("DELETE FROM bem_por_codigo_situacao WHERE item_id=@id", new { id }, tx);
        Conn.Execute("DELETE FROM bem_por_codigo WHERE id=@id", new { id }, tx);
        tx.Commit();
    });

    /// <summary>Guarda (ou apaga) o ativo, a data prevista e o previsto do bem.</summary>
    public void DefinirJcp(long id, long? ativoId, string? dataPrevista, long? previstoId) =>
        Timing.Run("BemPorCodigo.DefinirJcp", () => Conn.Execute(
            "UPDATE bem_por_codigo SET ativo_id=@ativoId, data_prevista=@dataPrevista, previsto_id=@previstoId WHERE id=@id",
            new { id, ativoId, dataPrevista, previstoId }));

    /// <summary>
    /// Passing null clears the column, since every field in this update is overwritten.
    /// </summary>
    public void DefinirClassificacao(long id, string? classificacao, string? regime) =>
        Timing.Run("BemPorCodigo.DefinirClassificacao", () => Conn.Execute(
            "UPDATE bem_por_codigo SET classificacao=@classificacao, regime=@regime WHERE id=@id",
            new { id, classificacao, regime }));

    /// <summary>Registra a saída do bem: a data e o bem vinculado.</summary>
    public void RegistrarSaida(long id, string? dataSaida, long? bemId) =>
        Timing.Run("BemPorCodigo.RegistrarSaida", () => Conn.Execute(
            "UPDATE bem_por_codigo SET data_saida=@dataSaida, bem_id=@bemId WHERE id=@id",
            new { id, dataSaida, bemId }));

    /// <summary>O valor mais recente lançado para o item até o ano consultado (inclusive);
    /// <c>null</c> se nenhum foi lançado.</summary>
    public static decimal? SituacaoMaisRecente(
        IReadOnlyDictionary<(long ItemId, int Ano), decimal> situacoes, long itemId, int ateOAno)
    {
        // Only the latest year at or before ateOAno counts; a later year never leaks back.
        // Example: values for 2021 and 2023, asking for 2022, gives the 2021 value; asking for
        // 2020 gives null.
        var anos = situacoes.Keys.Where(k => k.ItemId == itemId && k.Ano <= ateOAno).Select(k => k.Ano).ToList();
        return anos.Count == 0 ? null : situacoes[(itemId, anos.Max())];
    }

    /// <summary>Põe (ou tira, com <c>null</c>) a pessoa contraparte do bem.</summary>
    public void DefinirPessoa(long id, long? pessoaId) =>
        Timing.Run("BemPorCodigo.DefinirPessoa", () => Conn.Execute(
            "UPDATE bem_por_codigo SET pessoa_id=@pessoaId WHERE id=@id", new { id, pessoaId }));
}

/// <summary>Linha da tabela de bens por código.</summary>
public sealed record BemPorCodigo(
    long Id,
    long? PessoaId,            // null = sem contraparte
    string GrupoCodigo,        // "nn.nn" da tabela de bens (ex. 11.01)
    string Pais,               // código do país; 105 = Brasil (padrão)
    string? Documento,         // opcional
    string Discriminacao,      // o texto que vai à ficha
    long? OrigemId,            // a operação de que nasceu; null = incluído à mão
    string CriadoEm,
    // --- Provisão de JCP (ver DefinirJcp)
    long? AtivoId = null,
    string? DataPrevista = null,
    long? PrevistoId = null,
    // --- A classificação do imóvel (ver DefinirClassificacao)
    string? Classificacao = null,
    string? Regime = null,
    // --- A saída do bem (ver RegistrarSaida)
    string? DataSaida = null,
    long? BemId = null)
{
    /// <summary>Cria um bem novo: valida o grupo e código ("nn.nn") e exige a discriminação;
    /// <paramref name="pais"/> ausente vira 105 e <paramref name="documento"/> em branco vira nulo.</summary>
    public static BemPorCodigo Novo(string grupoECodigo, string discriminacao, long? pessoaId,
        string? pais = null, string? documento = null, long? origemId = null)
    {
        // Exactly five characters with a dot in the middle and ASCII digits elsewhere, e.g.
        // "11.01". "1.101", "11-01" and null are rejected.
        if (grupoECodigo is not { Length: 5 } || grupoECodigo[2] != '.' ||
            grupoECodigo.Where((_, i) => i != 2).Any(ch => !char.IsAsciiDigit(ch)))
            throw new ArgumentException($"«{grupoECodigo}» não é um grupo e código da Receita (ex.: 99.99). Nada foi criado.",
                nameof(grupoECodigo));
        // A blank or whitespace-only description is rejected before any record is built.
        if (string.IsNullOrWhiteSpace(discriminacao))
            throw new ArgumentException("A discriminação é obrigatória: é o texto que vai à ficha. Nada foi criado.",
                nameof(discriminacao));

        // Id 0 and an empty CriadoEm are placeholders until Inserir sets them. Country and
        // document are trimmed, and a blank country becomes "105".
        return new BemPorCodigo(0, pessoaId, grupoECodigo,
            string.IsNullOrWhiteSpace(pais) ? "105" : pais.Trim(),
            string.IsNullOrWhiteSpace(documento) ? null : documento.Trim(), discriminacao.Trim(), origemId, "");
    }
}
