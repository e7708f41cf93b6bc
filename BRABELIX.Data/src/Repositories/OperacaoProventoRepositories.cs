using Dapper;
using BRABELIX.Data.Domain;
using Microsoft.Data.Sqlite;
using BRABELIX.Data.Infra;

namespace BRABELIX.Data.Repositories;

/// <summary>
/// Reads of an asset's operations go through the chains opened by LerUmaVezAte while one is open;
/// otherwise each call queries the connection directly.
/// </summary>
public sealed class OperacaoRepository : RepositorioBase
{
    /// <summary>
    /// The aliases map the snake_case columns to the Operacao properties for Dapper. Every SELECT
    /// here shares this list, so a new column is added in one place.
    /// </summary>
    private const string Cols = "id AS Id, ativo_id AS AtivoId, conta_id AS ContaId, tipo AS Tipo, data AS Data, quantidade AS Quantidade, preco_unitario AS PrecoUnitario, custos AS Custos, origem_id AS OrigemId, criado_em AS CriadoEm, irrf AS Irrf, nao_day_trade AS NaoDayTrade";

    /// <summary>
    /// Keyed by asset and person. A null PessoaId is the unfiltered read, so the all-owners read
    /// and the per-person reads of one asset are kept apart.
    /// </summary>
    private LeituraUnicaAteCorte<(long AtivoId, long? PessoaId), Operacao>? _cadeia;
    /// <summary>
    /// Holds only the dates of ownerless operations per asset. The count is the size of the date
    /// list recut to the requested cutoff.
    /// </summary>
    private LeituraUnicaAteCorte<long, string>? _cadeiaSemDono;

    public OperacaoRepository(SqliteConnection conn, TimedExecutor? timing = null) : base(conn, timing) { }
    /// <summary>Insere uma Operação e devolve--a com Id e CriadoEm.</summary>
    public Operacao Inserir(Operacao o, SqliteTransaction? tx = null) => Timing.Run("Operacao.Inserir", () =>
    {
        // One timestamp serves both the stored criado_em and the returned record, so the two
        // always match.
        var agora = Agora();
        // last_insert_rowid() is per connection, so it runs in the same command and on the same
        // connection as the INSERT. The transaction is passed so the row belongs to the caller's
        // unit of work.
        var id = Conn.ExecuteScalar<long>(
            "INSERT INTO operacao(ativo_id,conta_id,tipo,data,quantidade,preco_unitario,custos,irrf,origem_id,criado_em,nao_day_trade) VALUES(@AtivoId,@ContaId,@Tipo,@Data,@Quantidade,@PrecoUnitario,@Custos,@Irrf,@OrigemId,@Agora,@NaoDayTrade); SELECT last_insert_rowid();", new { o.AtivoId, o.ContaId, o.Tipo, o.Data, o.Quantidade, o.PrecoUnitario, o.Custos, o.Irrf, o.OrigemId, Agora = agora, o.NaoDayTrade }, tx);
        // Returns a copy; the record passed in keeps its old Id and CriadoEm.
        return o with { Id = id, CriadoEm = agora };
    });
    /// <summary>Abre a cadeia deste despertar, com corte máximo dado: as leituras do
    /// extrato até corte podem vir do Arquivo de Trabalho. Devolve a cadeia para o
    /// Despertar fechá-la ao fim.</summary>
    public IDisposable LerUmaVezAte(string corteMaximo)
    {
        // The previous chains are kept so that disposing restores the outer scope instead of
        // clearing it. Scopes must therefore be closed in reverse order of opening.
        var antes = _cadeia;
        var antesSemDono = _cadeiaSemDono;
        // Both chains are opened with the same maximum cutoff.
        _cadeia = new LeituraUnicaAteCorte<(long AtivoId, long? PessoaId), Operacao>(corteMaximo);
        _cadeiaSemDono = new LeituraUnicaAteCorte<long, string>(corteMaximo);
        return new FimDaCadeia(delegate { _cadeia = antes; _cadeiaSemDono = antesSemDono; });
    }
    /// <summary>Operações de um ativo até <paramref name="corteIso"/>, em ordem cadeia.</summary>
    public IReadOnlyList<Operacao> AteCorte(long ativoId, string corteIso) => Timing.Run("Operacao.AteCorte", () =>
        // A leitura única deste despertar para este ativo (quando o corte atravessa
        // o Arquivo de Trabalho), reajustada ao corte pedido; fora dela, leitura
        // direta no snapshot.
        _cadeia?.Recorte((ativoId, PessoaId: null), corteIso, c => LerAteCorte(ativoId, c), o => o.Data)
        ?? LerAteCorte(ativoId, corteIso));

    /// <summary>Leitura real de #operacao até <paramref name="corteIso"/>.</summary>
    private List<Operacao> LerAteCorte(long ativoId, string corteIso) =>
        Conn.Query<Operacao>(
            "SELECT " + Cols + " FROM operacao WHERE ativo_id=@ativoId AND data<=@corteIso ORDER BY data, id",
            new { ativoId, corteIso }).AsList();

    /// <summary>
    /// Conta, sem trazer linha a linha, as operações do ativo com data até
    /// <paramref name="corteIso"/> que <b>não têm dono</b> (<c>conta_id</c> NULL, ou
    /// conta sem pessoa). É o que o refresh registra no provenance do ativo (viva 3,
    /// o elo que falta no agregado do ativo entre um Estado Global que muda e a
    /// posição que ele produziu). Uma contagem: a escala é fixa no número de
    /// operações sem dono, não no extrato. Com a leitura em regime
    /// de cadeia, vê a cadeia do snapshot, não o lance de um boxe em andamento.
    /// <para>
    /// Quando o <c>refresh</c> a chama para a foto sem rateio, a cadeia aí é a
    /// posição nova, e o número calado é o da partição sem dono daquela foto.
    /// </para>
    /// </summary>
    public int ContarSemDonoAteCorte(long ativoId, string corteIso) => Timing.Run("Operacao.ContarSemDono", () =>
        // A cadeia das sem-dono é a mesma do extrato (mesmo recorte, outra chave:
        // com ou sem PessoaId, segundo a sem-dono guarda, por ativo, o conjunto
        // das que não têm dono); de lá, a contagem do corte sai reajustada, sem
        // reler o miolo. Fora dela, a leitura contava no snapshot direto.
        _cadeiaSemDono?.Recorte(ativoId, corteIso,
            c => Conn.Query<string>(
                "SELECT data FROM operacao WHERE ativo_id=@ativoId AND data<=@c AND (conta_id IS NULL OR conta_id IN (SELECT id FROM conta WHERE pessoa_id IS NULL))",
                new { ativoId, c }).AsList(),
            d => d)?.Count
        ?? Conn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM operacao WHERE ativo_id=@ativoId AND data<=@corteIso AND (conta_id IS NULL OR conta_id IN (SELECT id FROM conta WHERE pessoa_id IS NULL))",
            new { ativoId, corteIso }));

    /// <summary>
    /// Operações de um ativo até um corte, restritas a uma pessoa (as das suas
    /// contas). Versão da leitura desta Visão (<c>/carteira</c>); a Matriz de
    /// aderência usa <see cref="AteCorte(long,string)"/>, que enxerga todas
    /// (ou o recorte pedido pelo Chamador, em <c>refresh</c>). Com a cadeia, a
    /// visão da pessoa se recorta da mesma leitura das demais, por <i>ativo +
    /// pessoa</i>.
    /// </summary>
    public IReadOnlyList<Operacao> AteCorte(long ativoId, string corteIso, long pessoaId) => Timing.Run("Operacao.AteCortePorPessoa", () =>
        _cadeia?.Recorte((ativoId, PessoaId: pessoaId), corteIso, c => LerAteCorte(ativoId, c, pessoaId), o => o.Data)
        ?? LerAteCorte(ativoId, corteIso, pessoaId));

    private List<Operacao> LerAteCorte(long ativoId, string corteIso, long pessoaId) =>
        Conn.Query<Operacao>(
            "SELECT " + Cols + " FROM operacao WHERE ativo_id=@ativoId AND data<=@corteIso AND conta_id IN (SELECT id FROM conta WHERE pessoa_id=@pessoaId) ORDER BY data, id",
            new { ativoId, corteIso, pessoaId }).AsList();

    /// <summary>
    /// QuerySingleOrDefault gives null when no row matches.
    /// </summary>
    public Operacao? PorId(long id) => Timing.Run("Operacao.PorId", () => Conn.QuerySingleOrDefault<Operacao>("SELECT " + Cols + " FROM operacao WHERE id=@id", new { id }));

    /// <summary>
    /// ativo_id, origem_id and criado_em are never rewritten. Changing conta_id moves the operation
    /// into or out of a person's view and the ownerless count.
    /// </summary>
    public void Atualizar(Operacao o) => Timing.Run("Operacao.Atualizar", () => Conn.Execute("UPDATE operacao SET tipo=@Tipo, data=@Data, quantidade=@Quantidade, preco_unitario=@PrecoUnitario, custos=@Custos, irrf=@Irrf, nao_day_trade=@NaoDayTrade, conta_id=@ContaId WHERE id=@Id", new { o.Tipo, o.Data, o.Quantidade, o.PrecoUnitario, o.Custos, o.Irrf, o.NaoDayTrade, o.ContaId, o.Id }));

    /// <summary>
    /// Deleting an id that does not exist affects no rows and raises nothing.
    /// </summary>
    public void Excluir(long id) => Timing.Run("Operacao.Excluir", () => Conn.Execute("DELETE FROM operacao WHERE id=@id", new { id }));
}

/// <summary>
/// There is no cutoff chain here: every read queries the connection directly, and none of the
/// writes takes a transaction.
/// </summary>
public sealed class ProventoRepository : RepositorioBase
{
    private const string Cols = "id AS Id, ativo_id AS AtivoId, tipo AS Tipo, data AS Data, valor_bruto AS ValorBruto, irrf_informado AS IrrfInformado, origem_id AS OrigemId, criado_em AS CriadoEm, fonte_pj_id AS FontePjId, lancamento_id AS LancamentoId, classificacao AS Classificacao";

    public ProventoRepository(SqliteConnection conn, TimedExecutor? timing = null) : base(conn, timing) { }

    public Provento Inserir(Provento p) => Timing.Run("Provento.Inserir", () =>
    {
        var agora = Agora();
        // lancamento_id is not written here. The link to a bank entry is set or cleared only
        // through Conciliar.
        var id = Conn.ExecuteScalar<long>(
            "INSERT INTO provento(ativo_id,tipo,data,valor_bruto,irrf_informado,origem_id,criado_em,fonte_pj_id,classificacao) VALUES(@AtivoId,@Tipo,@Data,@ValorBruto,@IrrfInformado,@OrigemId,@Agora,@FontePjId,@Classificacao); SELECT last_insert_rowid();", new { p.AtivoId, p.Tipo, p.Data, p.ValorBruto, p.IrrfInformado, p.OrigemId, Agora = agora, FontePjId = p.FontePjId, Classificacao = p.Classificacao });
        return p with { Id = id, CriadoEm = agora };
    });

    /// <summary>Atualiza os campos editáveis de um provento. Reclassificar
    /// (Rendimento ↔ Provento) muda <c>classificacao</c>; o <c>tipo</c> (jan/2026)
    /// segue a classificação e é regravado junto, para que nunca absorvam o IR.</summary>
    public void Atualizar(Provento p) => Timing.Run("Provento.Atualizar",
        () => Conn.Execute("UPDATE provento SET tipo=@Tipo, data=@Data, valor_bruto=@ValorBruto, irrf_informado=@IrrfInformado, classificacao=@Classificacao WHERE id=@Id",
            new { p.Tipo, p.Data, p.ValorBruto, p.IrrfInformado, p.Classificacao, p.Id }));

    /// <summary>Remove um provento do diário de forma definitiva.</summary>
    public int Excluir(long id) => Timing.Run("Provento.Excluir",
        () => Conn.Execute("DELETE FROM provento WHERE id=@id", new { id }));

    public Provento? Obter(long id) => Timing.Run("Provento.Obter", () => Conn.QuerySingleOrDefault<Provento>("SELECT " + Cols + " FROM provento WHERE id=@id", new { id }));

    /// <summary>Funde o provento a um lançamento (ou desfaz o elo, com
    /// <paramref name="lancamentoId"/> nulo): a conciliação do que foi recebido,
    /// embutido no crédito reconhecido (N.É.4) e só aí contado.</summary>
    public void Conciliar(long proventoId, long? lancamentoId) => Timing.Run("Provento.Conciliar",
        () => Conn.Execute("UPDATE provento SET lancamento_id=@lancamentoId WHERE id=@proventoId",
            new { proventoId, lancamentoId }));

    /// <summary>Os Proventos fundidos num lançamento.</summary>
    public IReadOnlyList<Provento> DoLancamento(long lancamentoId) => Timing.Run("Provento.DoLancamento",
        () => Conn.Query<Provento>("SELECT " + Cols + " FROM provento WHERE lancamento_id=@lancamentoId ORDER BY data, id",
            new { lancamentoId }).AsList());

    /// <summary>
    /// There is no date bound: this returns every receipt of the asset, with same-date ties in
    /// insertion order.
    /// </summary>
    public IReadOnlyList<Provento> PorAtivo(long ativoId) => Timing.Run("Provento.PorAtivo", () => Conn.Query<Provento>("SELECT " + Cols + " FROM provento WHERE ativo_id=@ativoId ORDER BY data, id", new { ativoId }).AsList());

    /// <summary>Proventos de um ativo no ano-calendário (1º de janeiro a 31 de
    /// dezembro). Recebidos na Declaração de Ajuste Anual (DAA, ITE):
    /// a Distribuição do mês é incluída no ano a que pertence.</summary>
    public IReadOnlyList<Provento> PorAtivoNoAno(long ativoId, int ano) => Timing.Run("Provento.PorAtivoNoAno", () =>
        Conn.Query<Provento>("SELECT " + Cols + " FROM provento WHERE ativo_id=@ativoId AND data >= @de AND data <= @ate ORDER BY data, id",
            new { ativoId, de = $"{ano}-01-01", ate = $"{ano}-12-31" }).AsList());
}
