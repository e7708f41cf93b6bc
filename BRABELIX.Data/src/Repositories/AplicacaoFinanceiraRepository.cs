using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Repositories;

/// <summary>
/// Conn, Timing and Agora, used throughout, are not declared here; the connection and the optional
/// executor are handed to RepositorioBase.
/// </summary>
public sealed class AplicacaoFinanceiraRepository(SqliteConnection conn, TimedExecutor? timing = null) : RepositorioBase(conn, timing)
{
    /// <summary>
    /// Aliases each snake_case column to its property name so Dapper maps rows by name. Obter,
    /// PorClasse and Listar share it. It leaves out fundo_de_acoes, which is read only through
    /// EhFundoDeAcoes.
    /// </summary>
    private const string Cols = "id AS Id, classe AS Classe, tipo AS Tipo, nome AS Nome, indexador AS Indexador, "
        + "taxa_contratada AS TaxaContratada, prazo_fiscal AS PrazoFiscal, data_aplicacao AS DataAplicacao, "
        + "data_vencimento AS DataVencimento, valor_aplicado AS ValorAplicado, conta_id AS ContaId, ativa AS Ativa, "
        + "origem_id AS OrigemId, criado_em AS CriadoEm, plano AS Plano, regime_tributario AS RegimeTributario, "
        + "cnpj AS Cnpj, subclasse AS Subclasse, titulo AS Titulo, vencimento AS Vencimento";

    public AplicacaoFinanceira Inserir(AplicacaoFinanceira a) => Timing.Run("AplicacaoFinanceira.Inserir", () =>
    {
        // A single timestamp feeds both the criado_em column and the returned copy, so the two
        // always match.
        var agora = Agora();
        // The INSERT and SELECT last_insert_rowid() run as one command on this connection, so the
        // scalar is the id of the row just written. Any Id or CriadoEm on the input is ignored. No
        // transaction parameter is taken here.
        var id = Conn.ExecuteScalar<long>(
            "INSERT INTO aplicacao_financeira(classe,tipo,nome,indexador,taxa_contratada,prazo_fiscal,data_aplicacao,"
            + "data_vencimento,valor_aplicado,conta_id,ativa,origem_id,criado_em,plano,regime_tributario,cnpj,subclasse,titulo,vencimento) "
            + "VALUES(@Classe,@Tipo,@Nome,@Indexador,@TaxaContratada,@PrazoFiscal,@DataAplicacao,@DataVencimento,"
            + "@ValorAplicado,@ContaId,@Ativa,@OrigemId,@Agora,@Plano,@RegimeTributario,@Cnpj,@Subclasse,@Titulo,@Vencimento); SELECT last_insert_rowid();",
            new { a.Classe, a.Tipo, a.Nome, a.Indexador, a.TaxaContratada, a.PrazoFiscal, a.DataAplicacao, a.DataVencimento,
                  a.ValorAplicado, a.ContaId, a.Ativa, a.OrigemId, Agora = agora,
                  a.Plano, a.RegimeTributario, a.Cnpj, a.Subclasse, a.Titulo, a.Vencimento });
        // The with expression builds a new record, so the caller's instance keeps its old Id and
        // CriadoEm; for example, an input with Id 0 comes back as a copy with the generated id.
        return a with { Id = id, CriadoEm = agora };
    });

    /// <summary>Atualiza os campos editáveis: nome, classe, tipo, indexador, taxa, prazo, vencimento,
    /// tributação (plano + regime), CNPJ, subclasse e título. A conta vincula-se depois por
    /// <see cref="DefinirConta"/>. Transação opcional.</summary>
    public void Atualizar(AplicacaoFinanceira a, Microsoft.Data.Sqlite.SqliteTransaction? tx = null) => Timing.Run("AplicacaoFinanceira.Atualizar", () =>
        Conn.Execute("UPDATE aplicacao_financeira SET nome=@Nome, classe=@Classe, tipo=@Tipo, indexador=@Indexador, "
            + "taxa_contratada=@TaxaContratada, prazo_fiscal=@PrazoFiscal, data_vencimento=@DataVencimento, "
            + "plano=@Plano, regime_tributario=@RegimeTributario, cnpj=@Cnpj, subclasse=@Subclasse, titulo=@Titulo, vencimento=@Vencimento WHERE id=@Id",
            new { a.Id, a.Nome, a.Classe, a.Tipo, a.Indexador, a.TaxaContratada, a.PrazoFiscal, a.DataVencimento,
                  a.Plano, a.RegimeTributario, a.Cnpj, a.Subclasse, a.Titulo, a.Vencimento },
            tx));

    /// <summary>Marca o fundo como de ações (elegível ao isento de IR) ou não. Opcionalmente na mesma
    /// transação. Banco sem a coluna <c>fundo_de_acoes</c> (não migrado): não aplica.</summary>
    public void DefinirFundoDeAcoes(long id, bool sim, SqliteTransaction? tx = null) => Timing.Run("AplicacaoFinanceira.DefinirFundoDeAcoes", () =>
    {
        // Without the column this returns quietly and nothing is written.
        if (!TemColunaFundoDeAcoes(Conn, tx)) return;
        // The flag is stored as the integer 1 or 0.
        Conn.Execute("UPDATE aplicacao_financeira SET fundo_de_acoes=@v WHERE id=@id", new { id, v = sim ? 1 : 0 }, tx);
    });

    /// <summary>Se o fundo é marcado como de ações (elegível ao isento de IR). Banco sem a coluna (não
    /// migrado): <c>false</c>.</summary>
    public bool EhFundoDeAcoes(long id) => Timing.Run("AplicacaoFinanceira.EhFundoDeAcoes", () =>
        TemColunaFundoDeAcoes(Conn) && Conn.ExecuteScalar<long>("SELECT coalesce(fundo_de_acoes,0) FROM aplicacao_financeira WHERE id=@id", new { id }) == 1);

    /// <summary>Se o banco já tem a coluna <c>fundo_de_acoes</c> (migração aplicada).</summary>
    public static bool TemColunaFundoDeAcoes(SqliteConnection c) => TemColunaFundoDeAcoes(c, null);

    private static bool TemColunaFundoDeAcoes(SqliteConnection c, SqliteTransaction? tx)
        => c.ExecuteScalar<long>("SELECT count(*) FROM pragma_table_info('aplicacao_financeira') WHERE name='fundo_de_acoes'", transaction: tx) > 0;

    /// <summary>Vincula (ou desvincula, com null) a aplicação à conta financeira criada pelo lançamento.</summary>
    public void DefinirConta(long id, long? contaId) => Timing.Run("AplicacaoFinanceira.DefinirConta",
        () => Conn.Execute("UPDATE aplicacao_financeira SET conta_id=@contaId WHERE id=@id", new { id, contaId }));

    /// <summary>Encerra a aplicação (não mais ativa).</summary>
    public void Encerrar(long id) => Timing.Run("AplicacaoFinanceira.Encerrar", () => Conn.Execute("UPDATE aplicacao_financeira SET ativa=0 WHERE id=@id", new { id }));

    /// <summary>
    /// Returns null when no row has this id.
    /// </summary>
    public AplicacaoFinanceira? Obter(long id) => Timing.Run("AplicacaoFinanceira.Obter",
        () => Conn.QuerySingleOrDefault<AplicacaoFinanceira>($"SELECT {Cols} FROM aplicacao_financeira WHERE id=@id", new { id }));

    /// <summary>
    /// Only the fixed ativa fragment is interpolated; classe goes in as a parameter. Ordering by
    /// data_aplicacao and then id keeps rows with the same date in insertion order.
    /// </summary>
    public IReadOnlyList<AplicacaoFinanceira> PorClasse(string classe, bool soAtivas = false) => Timing.Run("AplicacaoFinanceira.PorClasse",
        () => Conn.Query<AplicacaoFinanceira>($"SELECT {Cols} FROM aplicacao_financeira WHERE classe=@classe{(soAtivas ? " AND ativa=1" : "")} ORDER BY data_aplicacao, id",
            new { classe }).ToList());

    /// <summary>
    /// Same ordering as PorClasse, without the class filter.
    /// </summary>
    public IReadOnlyList<AplicacaoFinanceira> Listar(bool soAtivas = false) => Timing.Run("AplicacaoFinanceira.Listar",
        () => Conn.Query<AplicacaoFinanceira>($"SELECT {Cols} FROM aplicacao_financeira{(soAtivas ? " WHERE ativa=1" : "")} ORDER BY data_aplicacao, id").ToList());
}
