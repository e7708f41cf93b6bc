using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Repositories;

/// <summary>
/// Repositório de distribuições de lucros de PJ. Histórico pré-2026 fica em <c>EstoquePre2026=1</c>.
/// </summary>
public sealed class DistribuicaoPjRepository : RepositorioBase
{
    /// <summary>
    /// The aliases must match the DistribuicaoPj property names for Dapper to map them. pessoa_id,
    /// tipo and lancamento_id are not selected, so records read through Cols never carry them; the
    /// separate lookups below provide them.
    /// </summary>
    private const string Cols =
        "id AS Id, pj_id AS PjId, competencia_ano AS CompetenciaAno, competencia_mes AS CompetenciaMes, " +
        "valor AS Valor, estoque_pre2026 AS EstoquePre2026, irrf_informado AS IrrfInformado, " +
        "origem_id AS OrigemId, criado_em AS CriadoEm";

    /// <summary>
    /// Timing may be null; it is passed through to the base class unchanged.
    /// </summary>
    public DistribuicaoPjRepository(SqliteConnection conn, TimedExecutor? timing = null) : base(conn, timing) { }

    /// <summary>Distribuições de uma PJ, mais recentes primeiro.</summary>
    public IReadOnlyList<DistribuicaoPj> PorPj(long pjId) => Timing.Run("DistribuicaoPj.PorPj", () =>
        Conn.Query<DistribuicaoPj>(
            $"SELECT {Cols} FROM distribuicao_pj WHERE pj_id=@pjId " +
            "ORDER BY competencia_ano DESC, competencia_mes DESC, id DESC",
            new { pjId }).AsList());

    /// <summary>Obtém uma distribuição pelo id.</summary>
    public DistribuicaoPj? Obter(long id) => Timing.Run("DistribuicaoPj.Obter", () =>
        Conn.QuerySingleOrDefault<DistribuicaoPj>(
            $"SELECT {Cols} FROM distribuicao_pj WHERE id=@id", new { id }));

    /// <summary>
    /// Atualiza os campos editáveis de uma distribuição. <c>id</c>, <c>origem_id</c> e
    /// <c>criado_em</c> não são alterados.
    /// </summary>
    public DistribuicaoPj Atualizar(DistribuicaoPj d) => Timing.Run("DistribuicaoPj.Atualizar", () =>
    {
        // pessoa_id, tipo, ajustada_no_informe and the ledger link are left untouched here. An id
        // that matches no row updates nothing and raises no error.
        Conn.Execute(
            "UPDATE distribuicao_pj SET pj_id=@PjId, competencia_ano=@CompetenciaAno, " +
            "competencia_mes=@CompetenciaMes, valor=@Valor, estoque_pre2026=@EstoquePre2026, " +
            "irrf_informado=@IrrfInformado WHERE id=@Id",
            new { d.PjId, d.CompetenciaAno, d.CompetenciaMes, d.Valor, d.EstoquePre2026,
                  d.IrrfInformado, d.Id });
        // The caller's record comes back as passed and is not reread, so its OrigemId and CriadoEm
        // are whatever the caller held.
        return d;
    });

    /// <summary>Remove uma distribuição pelo id.</summary>
    public int Remover(long id) => Timing.Run("DistribuicaoPj.Remover", () =>
        Conn.Execute("DELETE FROM distribuicao_pj WHERE id=@id", new { id }));

    /// <summary>Quem responde por cada distribuição de uma PJ: id → pessoa.</summary>
    public IReadOnlyDictionary<long, long?> PessoasPorPj(long pjId) => Timing.Run("DistribuicaoPj.PessoasPorPj", () =>
        Conn.Query<(long Id, long? PessoaId)>(
            "SELECT id AS Id, pessoa_id AS PessoaId FROM distribuicao_pj WHERE pj_id=@pjId",
            new { pjId }).ToDictionary(x => x.Id, x => x.PessoaId));

    /// <summary>A quem a distribuição pertence, ou <c>null</c> se ninguém responde por ela.</summary>
    public long? PessoaDe(long id) => Timing.Run("DistribuicaoPj.PessoaDe", () =>
        Conn.ExecuteScalar<long?>("SELECT pessoa_id FROM distribuicao_pj WHERE id=@id", new { id }));

    /// <summary>Altera só o responsável, sem mexer em nenhum número.</summary>
    public void DefinirPessoa(long id, long? pessoaId) => Timing.Run("DistribuicaoPj.DefinirPessoa", () =>
        Conn.Execute("UPDATE distribuicao_pj SET pessoa_id=@pessoaId WHERE id=@id", new { id, pessoaId }));

    /// <summary>Insere uma distribuição — devolve o registro com o Id real.</summary>
    public DistribuicaoPj Inserir(DistribuicaoPj d) => Timing.Run("DistribuicaoPj.Inserir", () =>
    {
        // One timestamp is read once and used for both the stored criado_em and the returned
        // record, so the two always match.
        var agora = Agora();
        // The INSERT and last_insert_rowid() run in one command on the same connection, so the
        // scalar is the rowid of this row. pessoa_id, tipo and lancamento_id are not written and
        // take their column defaults; they are set later through DefinirPessoa, DefinirTipo and
        // LigarAoLancamento.
        var id = Conn.ExecuteScalar<long>(
            "INSERT INTO distribuicao_pj(pj_id,competencia_ano,competencia_mes,valor,estoque_pre2026," +
            "irrf_informado,origem_id,criado_em) " +
            "VALUES(@PjId,@CompetenciaAno,@CompetenciaMes,@Valor,@EstoquePre2026,@IrrfInformado,@OrigemId,@Agora); " +
            "SELECT last_insert_rowid();",
            new { d.PjId, d.CompetenciaAno, d.CompetenciaMes, d.Valor, d.EstoquePre2026,
                  d.IrrfInformado, d.OrigemId, Agora = agora });
        // Returns a copy with the new Id and CriadoEm; the record passed in keeps its old values.
        return d with { Id = id, CriadoEm = agora };
    });

    /// <summary>
    /// A base conhece o vínculo com o lançamento (coluna <c>lancamento_id</c>)? Existe para o
    /// período em que o binário novo já roda mas o banco ainda está no esquema antigo.
    /// </summary>
    public bool TemLigacaoAoLancamento() => Timing.Run("DistribuicaoPj.TemLigacao", () =>
        Conn.ExecuteScalar<long>(
            "SELECT count(*) FROM pragma_table_info('distribuicao_pj') WHERE name='lancamento_id'") > 0);

    /// <summary>A primeira distribuição ligada a um lançamento, ou <c>null</c>.</summary>
    public LigacaoAoLancamento? DoLancamento(long lancamentoId) => Timing.Run(
        "DistribuicaoPj.DoLancamento", () => Conn.Query<(long Id, long PjId, int Ano, int Mes,
                string Valor, long Nasceu, string? Tipo, long Ajust, string Irrf)>(
                "SELECT id, pj_id, competencia_ano, competencia_mes, valor, nasceu_do_lancamento, " +
                (TemTipo() ? "tipo, ajustada_no_informe, " : "'dividendo', 0, ") +
                "irrf_informado FROM distribuicao_pj WHERE lancamento_id=@lancamentoId ORDER BY id LIMIT 1",
                new { lancamentoId })
            .Select(x => new LigacaoAoLancamento(x.Id, x.PjId, x.Ano, x.Mes,
                decimal.Parse(x.Valor, CultureInfo.InvariantCulture), x.Nasceu == 1)
            {
                Tipo = x.Tipo!,
                AjustadaNoInforme = x.Ajust == 1,
                IrrfInformado = decimal.Parse(x.Irrf, CultureInfo.InvariantCulture)
            })
            .FirstOrDefault());

    /// <summary>
    /// Todas as distribuições amarradas a um lançamento, em ordem de id. A consulta de
    /// <see cref="DoLancamento"/> devolve só a primeira delas.
    /// </summary>
    public IReadOnlyList<LigacaoAoLancamento> TodasDoLancamento(long lancamentoId) => Timing.Run(
        "DistribuicaoPj.TodasDoLancamento", () => Conn.Query<(long Id, long PjId, int Ano, int Mes,
            string Valor, long Nasceu, string? Tipo, long Ajust, string Irrf)>(
            "SELECT id, pj_id, competencia_ano, competencia_mes, valor, nasceu_do_lancamento, " +
            (TemTipo() ? "tipo, ajustada_no_informe, " : "'dividendo', 0, ") +
            "irrf_informado FROM distribuicao_pj WHERE lancamento_id=@lancamentoId ORDER BY id",
            new { lancamentoId })
        .Select(x => new LigacaoAoLancamento(x.Id, x.PjId, x.Ano, x.Mes,
            decimal.Parse(x.Valor, CultureInfo.InvariantCulture), x.Nasceu == 1)
        {
            Tipo = x.Tipo!,
            AjustadaNoInforme = x.Ajust == 1,
            IrrfInformado = decimal.Parse(x.Irrf, CultureInfo.InvariantCulture)
        })
        .ToList());

    /// <summary>
    /// Desliga a distribuição do lançamento. Uma criada a partir do lançamento é apagada;
    /// a ajustada no informe fica e só perde o vínculo.
    /// </summary>
    public int DesligarDistribuicao(long id) => Timing.Run("DistribuicaoPj.DesligarDistribuicao", () =>
        Conn.Execute("DELETE FROM distribuicao_pj WHERE id=@id AND nasceu_do_lancamento=1" +
            (TemTipo() ? " AND ajustada_no_informe=0" : ""), new { id })
        + Conn.Execute("UPDATE distribuicao_pj SET lancamento_id=NULL WHERE id=@id", new { id }));

    /// <summary>
    /// A base conhece o tipo da distribuição (coluna <c>ajustada_no_informe</c>)? A mesma cerca de
    /// <see cref="TemLigacaoAoLancamento"/>: existe para o período em que o binário novo
    /// já roda e o schema ainda é o anterior.
    /// </summary>
    public bool TemTipo() => Timing.Run("DistribuicaoPj.TemTipo", () =>
        Conn.ExecuteScalar<long>(
            "SELECT count(*) FROM pragma_table_info('distribuicao_pj') WHERE name='ajustada_no_informe'") > 0);

    /// <summary>
    /// O filtro do tipo para as consultas de soma: só os dividendos entram. Sem a coluna
    /// <c>tipo</c> na base, devolve vazio.
    /// </summary>
    public static string SqlSoDividendos(SqliteConnection conn, string alias = "")
    {
        // This probes the tipo column, while TemTipo probes ajustada_no_informe. The probe runs on
        // every call because the method is static and holds no state.
        if (conn.ExecuteScalar<long>(
                "SELECT count(*) FROM pragma_table_info('distribuicao_pj') WHERE name='tipo'") <= 0)
            return "";
        // The alias must carry its own dot: passing "d." yields " AND d.tipo='dividendo'".
        return " AND " + alias + "tipo='dividendo'";
    }

    /// <summary>
    /// Os tipos de distribuição. O JCP é pago pela empresa na mesma linha
    /// do dividendo, mas fica fora das somas de dividendos.
    /// </summary>
    public const string TipoDividendo = "dividendo";
    /// <summary>
    /// These exact strings are stored in the tipo column and compared in SQL. Changing either value
    /// stops existing rows from matching.
    /// </summary>
    public const string TipoJcp = "jcp";

    /// <summary>
    /// A que tipo pertence cada distribuição de uma PJ.
    /// </summary>
    public IReadOnlyDictionary<long, string> TiposPorPj(long pjId) => Timing.Run(
        "DistribuicaoPj.TiposPorPj", () =>
        !TemTipo()
            ? new Dictionary<long, string>()
            : Conn.Query<(long Id, string Tipo)>(
                "SELECT id, tipo FROM distribuicao_pj WHERE pj_id=@pjId",
                new { pjId }).ToDictionary(x => x.Id, x => x.Tipo));

    /// <summary>
    /// Ids of a PJ's distributions marked as adjusted in the declaration. Returns an empty set when
    /// the base lacks ajustada_no_informe.
    /// </summary>
    public IReadOnlySet<long> AjustadasPorPj(long pjId) => Timing.Run(
        "DistribuicaoPj.AjustadasPorPj", () =>
        !TemTipo()
            ? new HashSet<long>()
            : Conn.Query<long>(
                "SELECT id FROM distribuicao_pj WHERE pj_id=@pjId AND ajustada_no_informe=1",
                new { pjId }).ToHashSet());

    /// <summary>Define o tipo de uma distribuição — dividendo ou JCP.</summary>
    public void DefinirTipo(long id, string tipo) => Timing.Run(
        "DistribuicaoPj.DefinirTipo", () =>
        {
            // Validation runs before the schema check, so an unknown type throws on both old and
            // new bases.
            if (tipo is not (TipoDividendo or TipoJcp))
                throw new ArgumentException($"tipo de distribuição desconhecido: «{tipo}»",
                    nameof(tipo));
            if (!TemTipo())
            {
                // O schema ainda é o anterior: só o dividendo existe. Pedir um JCP
                // aqui é pedir algo que esta base não guarda.
                if (tipo == TipoJcp)
                    throw new InvalidOperationException(
                        "A base ainda não guarda o JCP de empresa (atualização M184).");
                // On the old schema every row is a dividend, so asking for a dividend has nothing
                // to write and returns quietly.
                return;
            }
            Conn.Execute(
                "UPDATE distribuicao_pj SET tipo=@tipo WHERE id=@id", new { id, tipo });
        });

    /// <summary>Marca a distribuição como ajustada no informe.</summary>
    public void MarcarAjustadaNoInforme(long id) => Timing.Run(
        "DistribuicaoPj.MarcarAjustada", () =>
        {
            // Without the column this does nothing and reports nothing, so callers cannot tell
            // whether the mark was stored.
            if (TemTipo())
                Conn.Execute("UPDATE distribuicao_pj SET ajustada_no_informe=1 WHERE id=@id",
                    new { id });
        });

    /// <summary>
    /// A distribuição ainda sem lançamento que casa com a linha informada: mesma PJ, ano,
    /// mês, tipo e valor, e a mesma pessoa quando as duas pontas a conhecem. Devolve o id
    /// da distribuição encontrada.
    ///
    /// A comparação de valor parseia a coluna <c>valor</c> e a compara com igualdade
    /// numérica, não de texto. O filtro pela referência fica em SQL, o valor em C#.
    /// </summary>
    public long? AchadaNaTela(long pjId, int ano, int mes, decimal valor, long? pessoaId,
        string tipo = TipoDividendo) => Timing.Run(
        "DistribuicaoPj.AchadaNaTela", () => Conn.Query<(long Id, string Valor, long? PessoaId)>(
                "SELECT id, valor, pessoa_id FROM distribuicao_pj WHERE pj_id=@pjId" +
                " AND competencia_ano=@ano AND competencia_mes=@mes" +
                " AND lancamento_id IS NULL" +
                // DOM027: o JCP informado casa contra JCP da base, nunca contra o
                // dividendo de mesmo valor. Sem a coluna, só o dividendo casa.
                (TemTipo() ? " AND tipo=@tipo" : tipo == TipoDividendo ? "" : " AND 0") +
                " ORDER BY id",
                new { pjId, ano, mes, tipo })
            .Where(x => decimal.Parse(x.Valor, CultureInfo.InvariantCulture) == valor)
            .Where(x => x.PessoaId is null || pessoaId is null || x.PessoaId == pessoaId)
            .Select(x => (long?)x.Id)
            .FirstOrDefault());

    /// <summary>
    /// Liga uma distribuição a um lançamento. <c>nasceu</c> diz se a distribuição foi
    /// criada a partir do lançamento.
    /// </summary>
    public void LigarAoLancamento(long id, long lancamentoId, bool nasceu) => Timing.Run(
        "DistribuicaoPj.LigarAoLancamento", () => Conn.Execute(
            "UPDATE distribuicao_pj SET lancamento_id=@lancamentoId, nasceu_do_lancamento=@n" +
            " WHERE id=@id", new { id, lancamentoId, n = nasceu ? 1 : 0 }));

    /// <summary>
    /// Desliga toda distribuição que representa um lançamento. Uma criada a partir dele é
    /// apagada; uma ajustada no informe (DOM021) fica e só perde o vínculo.
    /// </summary>
    public int DesligarDoLancamento(long lancamentoId) => Timing.Run(
        "DistribuicaoPj.DesligarDoLancamento", () =>
        Conn.Execute("DELETE FROM distribuicao_pj WHERE lancamento_id=@lancamentoId" +
            " AND nasceu_do_lancamento=1" + (TemTipo() ? " AND ajustada_no_informe=0" : ""),
            new { lancamentoId })
        + Conn.Execute("UPDATE distribuicao_pj SET lancamento_id=NULL"
            + " WHERE lancamento_id=@lancamentoId", new { lancamentoId }));

    /// <summary>
    /// Distribuição → lancamento_id das distribuições ligadas a lançamentos de uma PJ. Na base
    /// antiga, onde a coluna não existe ainda, devolve vazio.
    /// </summary>
    public IReadOnlyDictionary<long, long> LancamentosPorPj(long pjId) =>
        Timing.Run("DistribuicaoPj.LancamentosPorPj", () =>
            !TemLigacaoAoLancamento() ? new Dictionary<long, long>() :
            Conn.Query<(long Id, long LancamentoId)>(
                "SELECT id, lancamento_id FROM distribuicao_pj" +
                " WHERE pj_id=@pjId AND lancamento_id IS NOT NULL", new { pjId })
            .ToDictionary(x => x.Id, x => x.LancamentoId));

    /// <summary>
    /// Monthly dividend total of one PJ for a given year and month, split into post-2026 and
    /// pre-2026 stock.
    /// </summary>
    public SomaMensalPj SomaMensalPorPj(long pjId, int ano, int mes) =>
        Timing.Run("DistribuicaoPj.SomaMensalPorPj", () =>
        {
            // Only dividends are summed here, so a JCP paid in the same month never enters either
            // total. On a base without the tipo column the filter is empty and every row counts.
            var itens = Conn.Query<DistribuicaoPj>(
                $"SELECT {Cols} FROM distribuicao_pj WHERE pj_id=@pjId " +
                $"AND competencia_ano=@ano AND competencia_mes=@mes{SqlSoDividendos(Conn)}",
                new { pjId, ano, mes });
            var pos = 0m;
            var pre = 0m;
            foreach (var d in itens)
            {
                // The bucket is chosen by the EstoquePre2026 flag alone, not by the competence
                // year. Example: 100 flagged pre and 250 unflagged give post 250 and pre 100.
                if (d.EstoquePre2026) pre += d.Valor;
                else pos += d.Valor;
            }
            // Post-2026 goes first and pre-2026 second. A month with no rows gives (0, 0).
            return new SomaMensalPj(pos, pre);
        });

    /// <summary>Uma distribuição ligada a um lançamento.</summary>
    public sealed record LigacaoAoLancamento(long Id, long PjId, int CompetenciaAno, int CompetenciaMes,
        decimal Valor, bool NasceuDoLancamento)
    {
        /// <summary>
        /// The default only applies when the record is built elsewhere. The link queries always
        /// fill Tipo, either from the column or from the literal 'dividendo' on the old schema.
        /// </summary>
        public string Tipo { get; init; } = TipoDividendo;
        public bool AjustadaNoInforme { get; init; }
        /// <summary>
        /// Parsed from the stored text with the invariant culture, so the decimal point is always a
        /// dot regardless of the machine's locale.
        /// </summary>
        public decimal IrrfInformado { get; init; }
    }
}
