/*
 * Stores and reads assets in the SQLite "bem" table through Dapper, running each operation inside
 * a named Timing.Run call. Reads map columns onto Bem properties through a shared alias list.
 * Insertion returns a copy carrying the new id and creation time, and the other writes are UPDATE
 * or DELETE statements keyed by id. Deletion runs as one atomic unit that refuses assets with
 * components tied to a contract. The short-name and deletion methods turn any SqliteException into
 * null, an empty map or false.
 */
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace BRABELIX.Data.Repositories;

public sealed class BemRepository : RepositorioBase
{
    public BemRepository(SqliteConnection conn, TimedExecutor? timing = null) : base(conn, timing) { }

    /// <summary>
    /// Aliases bind the snake_case columns to Bem property names; nome_curto and politica_custo are
    /// left out and are read by their own methods.
    /// </summary>
    private const string Cols = "id AS Id, descricao AS Descricao, grupo_dirpf AS GrupoDirpf, data_aquisicao AS DataAquisicao, situacao AS Situacao, data_saida AS DataSaida, valor_saida AS ValorSaida, origem_id AS OrigemId, criado_em AS CriadoEm, valor_mercado AS ValorMercado, valor_mercado_em AS ValorMercadoEm, pessoa_id AS PessoaId, empresa_id AS EmpresaId";

    public Bem Inserir(Bem b) => Timing.Run("Bem.Inserir", () =>
    {
        var agora = Agora();
        // The INSERT and SELECT last_insert_rowid() run in one command, so the scalar is this
        // row's id; criado_em takes Agora(), not b.CriadoEm.
        var id = Conn.ExecuteScalar<long>(
            "INSERT INTO bem(descricao,grupo_dirpf,data_aquisicao,situacao,data_saida,valor_saida,origem_id,criado_em,valor_mercado,valor_mercado_em,pessoa_id,empresa_id) VALUES(@Descricao,@GrupoDirpf,@DataAquisicao,@Situacao,@DataSaida,@ValorSaida,@OrigemId,@Agora,@ValorMercado,@ValorMercadoEm,@PessoaId,@EmpresaId); SELECT last_insert_rowid();",
            new { b.Descricao, b.GrupoDirpf, b.DataAquisicao, b.Situacao, b.DataSaida, b.ValorSaida, b.OrigemId, Agora = agora, b.ValorMercado, b.ValorMercadoEm, b.PessoaId, b.EmpresaId });
        // A copy is returned, and b itself keeps its old Id and CriadoEm.
        return b with { Id = id, CriadoEm = agora };
    });

    /// <summary>
    /// Assets sharing an acquisition date come back in id order.
    /// </summary>
    public IReadOnlyList<Bem> Listar() => Timing.Run("Bem.Listar",
        () => Conn.Query<Bem>("SELECT " + Cols + " FROM bem ORDER BY data_aquisicao, id").AsList());

    public Bem? Obter(long id) => Timing.Run("Bem.Obter", () =>
        Conn.QuerySingleOrDefault<Bem>("SELECT " + Cols + " FROM bem WHERE id=@id", new { id }));

    /// <summary>
    /// The value is written as invariant-culture text, so 1234.5 is stored as "1234.5", never
    /// "1234,5"; a null valor clears the column.
    /// </summary>
    public void DefinirValorDeMercado(long id, decimal? valor, string emIso) => Timing.Run("Bem.DefinirValorDeMercado", () =>
        Conn.Execute("UPDATE bem SET valor_mercado=@valor, valor_mercado_em=@emIso WHERE id=@id",
            new { id, valor = valor?.ToString(System.Globalization.CultureInfo.InvariantCulture), emIso }));

    // Só MOVE a posse — NÃO grava auditoria.
    public void DefinirTitular(long id, long? pessoaId) => Timing.Run("Bem.DefinirTitular",
        () => Conn.Execute("UPDATE bem SET pessoa_id=@pessoaId WHERE id=@id", new { id, pessoaId }));

    public const int TamanhoMaximoDoNomeCurto = 60;

    public string? ObterNomeCurto(long id) => Timing.Run("Bem.ObterNomeCurto", () =>
    {
        try
        {
            return Conn.QuerySingleOrDefault<string>(
                "SELECT nome_curto FROM bem WHERE id=@id", new { id });
        }
        catch (SqliteException)
        {
            return null; // base pré-v32
        }
    });

    public IReadOnlyDictionary<long, string> NomesCurtos() => Timing.Run("Bem.NomesCurtos", () =>
    {
        try
        {
            // The WHERE clause drops blank and whitespace-only names, which is what keeps the
            // null-forgiving Nome! from producing null values.
            return Conn.Query<(long Id, string? Nome)>(
                    "SELECT id, nome_curto FROM bem WHERE nome_curto IS NOT NULL AND TRIM(nome_curto) <> ''")
                .ToDictionary(x => x.Id, x => x.Nome!);
        }
        catch (SqliteException)
        {
            return new Dictionary<long, string>();
        }
    });

    public void DefinirNomeCurto(long id, string? nomeCurto)
    {
        // A null separator splits on any whitespace, so trimming and collapsing happen together: "
        // Casa   praia " becomes "Casa praia", and null becomes "".
        var limpo = string.Join(' ',
            (nomeCurto ?? "").Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
        // The length is checked after collapsing, and the exception is thrown before any write.
        if (limpo.Length > TamanhoMaximoDoNomeCurto)
            throw new ArgumentException(
                $"O nome curto tem {limpo.Length} caracteres; o máximo é " +
                $"{TamanhoMaximoDoNomeCurto}. Nada foi gravado.", nameof(nomeCurto));
        // An empty result is stored as NULL, which clears the name; unlike the read methods, this
        // one lets a SqliteException propagate.
        Timing.Run("Bem.DefinirNomeCurto", () => Conn.Execute(
            "UPDATE bem SET nome_curto=@nome WHERE id=@id",
            new { id, nome = limpo.Length == 0 ? null : limpo }));
    }

    /// <summary>
    /// Only a row whose situacao is 'vendido' is reverted; rows closed by Encerrar with any other
    /// situacao stay unchanged.
    /// </summary>
    public void DesfazerVenda(long id) => Timing.Run("Bem.DesfazerVenda", () =>
        Conn.Execute("UPDATE bem SET situacao='ativo', data_saida=NULL, valor_saida=NULL WHERE id=@id AND situacao='vendido'", new { id }));

    // Só apaga um bem que NÃO foi "realizado" como parte de um contrato. A trava
    // está aqui, no repositório, para nenhum outro chamador poder contornar.
    // Uma tentativa de apagar o que está em uso vira um não.
    public bool ExcluirSemHistoria(long id) => Timing.Run("Bem.ExcluirSemHistoria", () =>
    {
        try
        {
            return Atomico.ExecutarSe(Conn, "excluir_bem", () =>
            {
                // Any component linked to a contract blocks the whole deletion.
                var realizados = Conn.ExecuteScalar<long>(
                    "SELECT COUNT(*) FROM bem_componente WHERE bem_id=@id AND contrato_id IS NOT NULL",
                    new { id });
                if (realizados > 0) return false;
                // Os componentes não realizados vão juntos, na mesma unidade.
                Conn.Execute("DELETE FROM bem_componente WHERE bem_id=@id", new { id });
                // Returns true only if the asset row existed and was removed.
                return Conn.Execute("DELETE FROM bem WHERE id=@id", new { id }) > 0;
            });
        }
        catch (SqliteException)
        {
            // A SqliteException raised anywhere in the unit also yields false.
            return false; // base sem os componentes (pré-v38)
        }
    });

    /// <summary>
    /// Overwrites the situacao whatever its previous value.
    /// </summary>
    public void Encerrar(long id, string dataSaida, decimal valorSaida, string situacao = "vendido") => Timing.Run("Bem.Encerrar", () =>
        Conn.Execute("UPDATE bem SET situacao=@situacao, data_saida=@dataSaida, valor_saida=@valorSaida WHERE id=@id",
            new { id, situacao, dataSaida, valorSaida }));

    /// <summary>
    /// The stored text, or null when no row matches, goes to PoliticaCustoX.Parse.
    /// </summary>
    public PoliticaCusto ObterPolitica(long id) => Timing.Run("Bem.ObterPolitica",
        () => PoliticaCustoX.Parse(Conn.QuerySingleOrDefault<string?>(
            "SELECT politica_custo FROM bem WHERE id=@id", new { id })));

    /// <summary>
    /// PoliticaCustoX.ToDb produces the stored text that ObterPolitica parses back.
    /// </summary>
    public void DefinirPolitica(long id, PoliticaCusto p) => Timing.Run("Bem.DefinirPolitica",
        () => Conn.Execute("UPDATE bem SET politica_custo=@p WHERE id=@id", new { id, p = PoliticaCustoX.ToDb(p) }));
}
