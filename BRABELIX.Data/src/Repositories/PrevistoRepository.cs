using Dapper;
using Microsoft.Data.Sqlite;
using BRABELIX.Data.Infra;

namespace BRABELIX.Data.Repositories;

/// <summary>
/// Compromisso/previsão (previsto): saída ou entrada combinada que ainda não virou lançamento.
/// <para>
/// Fica enquanto não é baixado; <b>baixar</b> = marcar o compromisso com o lançamento que o realizou.
/// <c>parcela_id</c> ancora um compromisso numa parcela de financiamento — baixar esse compromisso realiza a parcela.
/// </para>
/// </summary>
public sealed record Previsto(long Id, string Tipo, long? ContaId, long? CategoriaId, string Data, decimal Valor,
    string? Descricao, string? Grupo, long? BaixadoLancamentoId, string CriadoEm, long? ParcelaId = null)
{
    /// <summary>Já baixado: tem o lançamento que o realizou.</summary>
    public bool Baixado => BaixadoLancamentoId is not null;

    /// <summary>
    /// The new item starts open, with no settling lancamento; Inserir assigns Id and CriadoEm.
    /// </summary>
    public static Previsto Novo(string tipo, long? contaId, string data, decimal valor, string? descricao = null,
        long? categoriaId = null, string? grupo = null, long? parcelaId = null) =>
        new(0, tipo, contaId, categoriaId, data, valor, descricao, grupo, null, "", parcelaId);
}

public sealed class PrevistoRepository : RepositorioBase
{
    /// <summary>
    /// Dapper builds the positional Previsto record from these aliases, so a parameter added to the
    /// record needs its column here too. Every SELECT of the record reuses this list.
    /// </summary>
    private const string Cols = "id AS Id, tipo AS Tipo, conta_id AS ContaId, categoria_id AS CategoriaId, data AS Data, valor AS Valor, descricao AS Descricao, grupo AS Grupo, baixado_lancamento_id AS BaixadoLancamentoId, criado_em AS CriadoEm, parcela_id AS ParcelaId";

    public PrevistoRepository(SqliteConnection conn, TimedExecutor? timing = null) : base(conn, timing) { }

    public Previsto Inserir(Previsto p, SqliteTransaction? tx = null) => Timing.Run("Previsto.Inserir", () =>
    {
        // One timestamp is read once and used for both the stored row and the returned record, so
        // the two always match.
        var agora = Agora();
        // Both statements run in one command on the same connection, so last_insert_rowid returns
        // this row's id. The row always starts open: baixado_lancamento_id is written as NULL,
        // whatever p carries, and p.Id and p.CriadoEm are not used.
        var id = Conn.ExecuteScalar<long>(
            "INSERT INTO previsto(tipo,conta_id,categoria_id,data,valor,descricao,grupo,baixado_lancamento_id,criado_em,parcela_id) " +
            "VALUES(@Tipo,@ContaId,@CategoriaId,@Data,@Valor,@Descricao,@Grupo,NULL,@Agora,@ParcelaId); SELECT last_insert_rowid();",
            new { p.Tipo, p.ContaId, p.CategoriaId, p.Data, p.Valor, p.Descricao, p.Grupo, Agora = agora, p.ParcelaId }, tx);
        // The caller gets a copy carrying the generated id; the Previsto passed in is left as it
        // was.
        return p with { Id = id, CriadoEm = agora };
    });

    public Previsto? Obter(long id) => Timing.Run("Previsto.Obter", () =>
        Conn.QuerySingleOrDefault<Previsto>("SELECT " + Cols + " FROM previsto WHERE id=@id", new { id }));

    /// <summary>
    /// The date cut compares strings, so it holds only while data and saldo_informado_em are ISO
    /// text; substr keeps the first 10 characters, the date part of the timestamp. Ordering by id
    /// after data keeps same-day items in insertion order.
    /// </summary>
    public IReadOnlyList<Previsto> Listar() => Timing.Run("Previsto.Listar", () =>
        Conn.Query<Previsto>(
            // Esconde a parcela prevista (não baixada) com data anterior à do saldo informado no contrato;
            // volta a aparecer ao ser baixada.
            @"SELECT " + Cols + @" FROM previsto pv
WHERE NOT (pv.parcela_id IS NOT NULL AND pv.baixado_lancamento_id IS NULL
  AND EXISTS (SELECT 1 FROM parcela pa JOIN contrato_financiamento ct ON ct.id=pa.contrato_id
              WHERE pa.id=pv.parcela_id AND ct.saldo_informado IS NOT NULL
                AND ct.saldo_informado_em IS NOT NULL AND pv.data < substr(ct.saldo_informado_em,1,10)))
ORDER BY data, id").AsList());

    /// <summary>Compromisso que realizou um dado lançamento.</summary>
    public Previsto? BaixadoPor(long lancamentoId) => Timing.Run("Previsto.BaixadoPor", () =>
        Conn.QueryFirstOrDefault<Previsto>("SELECT " + Cols + " FROM previsto WHERE baixado_lancamento_id=@lancamentoId", new { lancamentoId }));

    /// <summary>
    /// The optional transaction lets the settlement commit or roll back together with the caller's
    /// other writes.
    /// </summary>
    public void Baixar(long id, long lancamentoId, SqliteTransaction? tx = null) => Timing.Run("Previsto.Baixar", () =>
    {
        // Só marca a partir do estado aberto: se o compromisso já foi baixado por outro caminho,
        // o filtro barra a escrita — nada é sobrescrito em silêncio.
        var n = Conn.Execute("UPDATE previsto SET baixado_lancamento_id=@lancamentoId WHERE id=@id AND baixado_lancamento_id IS NULL",
            new { id, lancamentoId }, tx);
        // Zero rows also means the id does not exist, so a missing compromisso throws the same
        // error as one already settled.
        if (n == 0) throw new InvalidOperationException("Este compromisso já foi baixado por outro caminho — nada foi sobrescrito.");
        return n;
    });

    /// <summary>Compromisso ancorado nessa parcela de financiamento (<c>parcela_id</c>), se houver.</summary>
    public Previsto? DaParcela(long parcelaId) => Timing.Run("Previsto.DaParcela", () =>
        Conn.QueryFirstOrDefault<Previsto>("SELECT " + Cols + " FROM previsto WHERE parcela_id=@parcelaId", new { parcelaId }));

    /// <summary>Datas (ISO) já existentes no grupo de compromissos.</summary>
    public IReadOnlySet<string> DatasDoGrupo(string grupo) => Timing.Run("Previsto.DatasDoGrupo", () =>
        Conn.Query<string>("SELECT data FROM previsto WHERE grupo=@grupo", new { grupo })
            .ToHashSet());

    /// <summary>Apaga os compromissos do grupo que ainda não foram baixados e não estão ligados a uma
    /// parcela de financiamento (<c>parcela_id IS NULL</c>).</summary>
    public int ExcluirAbertosDoGrupo(string grupo) => Timing.Run("Previsto.ExcluirAbertosDoGrupo", () =>
        Conn.Execute("DELETE FROM previsto WHERE grupo=@grupo AND baixado_lancamento_id IS NULL AND parcela_id IS NULL",
            new { grupo }));

    /// <summary>Apaga os compromissos do grupo ligados a uma parcela de financiamento com
    /// <c>numero ≥ 1</c> (a entrada/0 fica), ainda não baixados.</summary>
    public int ExcluirAbertosDeFinanciamento(string grupo, SqliteTransaction? tx = null) => Timing.Run("Previsto.ExcluirAbertosDeFinanciamento", () =>
        Conn.Execute("DELETE FROM previsto WHERE grupo=@grupo AND baixado_lancamento_id IS NULL AND parcela_id IS NOT NULL AND parcela_id IN (SELECT id FROM parcela WHERE numero >= 1)",
            new { grupo }, tx));

    /// <summary>Sincroniza o valor do compromisso não baixado que representa uma parcela,
    /// mantendo o link (parcela_id) e a data.</summary>
    public int AtualizarValorDaParcela(long parcelaId, decimal valor, SqliteTransaction? tx = null) => Timing.Run("Previsto.AtualizarValorDaParcela", () =>
        Conn.Execute("UPDATE previsto SET valor=@valor WHERE parcela_id=@parcelaId AND baixado_lancamento_id IS NULL",
            new { valor, parcelaId }, tx));

    /// <summary>
    /// SQLite returns COUNT as a 64-bit integer, narrowed here to int. Settled and
    /// instalment-linked items are counted too, unlike ExcluirAbertosDoGrupo.
    /// </summary>
    public int ContarDoGrupo(string grupo) => Timing.Run("Previsto.ContarDoGrupo",
        () => (int)Conn.ExecuteScalar<long>("SELECT COUNT(*) FROM previsto WHERE grupo=@grupo", new { grupo }));

    /// <summary>Exclui um compromisso APENAS se ele ainda está aberto (nem baixado nem ligado a parcela
    /// de financiamento). Espelha o filtro de <see cref="ExcluirAbertosDoGrupo"/>, mas para a exclusão
    /// individual por linha; o filtro atômico no próprio DELETE evita apagar uma linha que mudou de estado.
    /// Devolve <c>false</c> quando nenhuma linha foi apagada.
    /// </summary>
    public bool ExcluirAberto(long id) => Timing.Run("Previsto.ExcluirAberto", () =>
        Conn.Execute("DELETE FROM previsto WHERE id=@id AND baixado_lancamento_id IS NULL AND parcela_id IS NULL", new { id }) > 0);

    /// <summary>Atualiza a data e a descrição de um compromisso, mas <b>apenas</b> se ele ainda está aberto
    /// (nem baixado nem ligado a parcela de financiamento) — mesmo filtro de <see cref="ExcluirAberto"/>.
    /// Devolve <c>false</c> quando nenhuma linha foi alterada.</summary>
    public bool AtualizarDataEDescricao(long id, string dataIso, string? descricao) => Timing.Run("Previsto.AtualizarDataEDescricao", () =>
        Conn.Execute("UPDATE previsto SET data=@dataIso, descricao=@descricao WHERE id=@id AND baixado_lancamento_id IS NULL AND parcela_id IS NULL",
            new { id, dataIso, descricao }) > 0);

    /// <summary>Edição do VALOR de um compromisso ainda não baixado.
    /// <paramref name="descricao"/> é opcional, preservada (não sobrescrita) se null.</summary>
    public bool AtualizarValor(long id, decimal valor, string? descricao = null) => Timing.Run("Previsto.AtualizarValor", () =>
        Conn.Execute("UPDATE previsto SET valor=@valor, descricao=COALESCE(@descricao, descricao) WHERE id=@id AND baixado_lancamento_id IS NULL",
            new { id, valor, descricao }) == 1);
}
