using System.Text.Json;
using Dapper;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Repositories;

/// <summary>
/// Uma associação etiqueta–lançamento, para carregar as etiquetas de
/// várias linhas de uma vez (o histórico precisa mostrar as tags de cada
/// lançamento sem um JOIN que multiplica a linha por tag).
/// </summary>
public sealed record EtiquetaDeLancamento(long LancamentoId, string Nome);

/// <summary>
/// Etiquetas de lançamento: texto avulso, sem hierarquia, catálogo que
/// cresce à medida que se escreve. Uma etiqueta é um nome único sem
/// diferença de caixa; tirar a última associação de uma etiqueta não a
/// apaga — ela continua no catálogo para sugerir de novo.
/// </summary>
public sealed class TagRepository : RepositorioBase
{
    public TagRepository(SqliteConnection conn, TimedExecutor? timing = null)
        : base(conn, timing) { }

    /// <summary>
    /// Associa a etiqueta ao lançamento, criando-a no catálogo se ainda
    /// não existe. Associar duas vezes o mesmo par é no-op. Etiqueta em
    /// branco — ou só espaços — é <see cref="ArgumentException"/>: uma
    /// etiqueta existe para identificar algo, não pode ser invisível.
    /// </summary>
    public void Etiquetar(long lancamentoId, string nome) =>
        Timing.Run("Tag.Etiquetar", () =>
        {
            // Null counts as empty. Trimming makes " Viagem " and "Viagem" the same name.
            var limpo = (nome ?? "").Trim();
            if (limpo.Length == 0)
                throw new ArgumentException(
                    "A etiqueta precisa de um nome.", nameof(nome));

            // The insert is tried first and a unique-constraint error is swallowed, so an existing
            // tag is simply kept. Only errors whose message mentions UNIQUE are swallowed; any
            // other SQLite error still propagates.
            try { Conn.Execute("INSERT INTO tag(nome) VALUES(@limpo)", new { limpo }); }
            catch (SqliteException e) when (e.Message.Contains(
                "UNIQUE", StringComparison.OrdinalIgnoreCase))
            { /* já existe no catálogo — vale a que está */ }

            // The lookup ignores case, so it finds the existing catalogue row whichever case it
            // was first saved in.
            var tagId = Conn.ExecuteScalar<long>(
                "SELECT id FROM tag WHERE nome=@limpo COLLATE NOCASE", new { limpo });
            // OR IGNORE is what makes tagging the same pair twice a no-op.
            Conn.Execute(
                "INSERT OR IGNORE INTO lancamento_tag(lancamento_id,tag_id) VALUES(@lancamentoId,@tagId)",
                new { lancamentoId, tagId });
        });

    /// <summary>
    /// For an unknown name the subquery yields NULL. tag_id = NULL matches nothing, so nothing is
    /// deleted. The tag itself always stays in the catalogue.
    /// </summary>
    public void Desetiquetar(long lancamentoId, string nome) =>
        Timing.Run("Tag.Desetiquetar", () =>
            Conn.Execute(
                """
                DELETE FROM lancamento_tag
                WHERE lancamento_id=@lancamentoId
                  AND tag_id = (SELECT id FROM tag WHERE nome=@nome COLLATE NOCASE)
                """, new { lancamentoId, nome = (nome ?? "").Trim() }));

    /// <summary>
    /// Names come back sorted alphabetically. The result is empty when the lancamento has no tags.
    /// </summary>
    public IReadOnlyList<string> DoLancamento(long lancamentoId) =>
        Timing.Run("Tag.DoLancamento", () =>
            Conn.Query<string>(
                """
                SELECT t.nome FROM tag t
                JOIN lancamento_tag lt ON lt.tag_id = t.id
                WHERE lt.lancamento_id=@lancamentoId
                ORDER BY t.nome
                """, new { lancamentoId }).AsList());

    /// <summary>
    /// Lançamentos que carregam a etiqueta — no próprio lançamento ou numa
    /// das suas partes, em qualquer caixa. Ordenado por id para a
    /// composição dos filtros não depender da ordem do plano.
    /// </summary>
    public IReadOnlyList<long> LancamentosCom(string nome) =>
        Timing.Run("Tag.LancamentosCom", () =>
            Conn.Query<long>(
                """
                SELECT lt.lancamento_id FROM lancamento_tag lt JOIN tag t ON t.id = lt.tag_id
                    WHERE t.nome=@nome COLLATE NOCASE
                UNION
                SELECT p.lancamento_id FROM lancamento_parte p JOIN tag t2 ON t2.id = p.tag_id
                    WHERE t2.nome=@nome COLLATE NOCASE
                ORDER BY 1
                """, new { nome = (nome ?? "").Trim() }).AsList());

    /// <summary>Todas as etiquetas do catálogo, em ordem alfabética.</summary>
    public IReadOnlyList<string> Todas() =>
        Timing.Run("Tag.Todas", () =>
            Conn.Query<string>("SELECT nome FROM tag ORDER BY nome").AsList());

    /// <summary>
    /// Etiquetas de um conjunto de lançamentos, numa consulta só — o
    /// histórico chama isto uma vez por página em vez de uma por linha. Em ordem
    /// de lançamento e, dentro dele, alfabética, para o chamador montar o
    /// dicionário sem reordenar nada.
    /// </summary>
    public IReadOnlyList<EtiquetaDeLancamento> DosLancamentos(
        IReadOnlyCollection<long> lancamentoIds) =>
        Timing.Run("Tag.DosLancamentos", () =>
            lancamentoIds.Count == 0
                ? []
                : Conn.Query<EtiquetaDeLancamento>(
                    """
                    SELECT lt.lancamento_id AS LancamentoId, t.nome AS Nome
                    FROM lancamento_tag lt JOIN tag t ON t.id = lt.tag_id
                    WHERE lt.lancamento_id IN (SELECT value FROM json_each(@ids))
                    ORDER BY lt.lancamento_id, t.nome
                    """,
                    new { ids = JsonSerializer.Serialize(lancamentoIds) }).AsList());
}
