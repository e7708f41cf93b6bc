using System.Globalization;
using Dapper;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Repositories;

/// <summary>
/// Metadado do anexo, sem os bytes.
/// </summary>
public sealed record AnexoInfo(long Id, string Nome, string Mime, long Tamanho,
    string CriadoEm);

/// <summary>
/// Anexo do lançamento: os bytes moram dentro da base, na tabela
/// <c>anexo</c>, para o que viaja num backup não depender de uma pasta
/// ao lado. O preço dessa escolha aparece no tamanho do arquivo e, mais
/// que isso, em cada cópia que o backup guarda — por isso o teto de
/// <see cref="TetoBytes"/>: foto de recibo e PDF escaneado cabem, vídeo
/// ou conversa inteira não.
///
/// Um lançamento tem no máximo um anexo: vincular outro a ele apaga o
/// anterior.
/// </summary>
public sealed class AnexoRepository : RepositorioBase
{
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes. The L keeps the product in long arithmetic.
    /// </summary>
    public const long TetoBytes = 5L * 1024 * 1024; // 5 MB

    public AnexoRepository(SqliteConnection conn, TimedExecutor? timing = null)
        : base(conn, timing) { }

    public AnexoInfo Guardar(string nome, string mime, byte[] conteudo) =>
        Timing.Run("Anexo.Guardar", () =>
        {
            // A file of exactly TetoBytes is accepted; only larger ones are refused. The size is
            // shown with one decimal in pt-BR form, so 7,340,032 bytes reads "7,0 MB". The limit
            // uses integer division and shows "5".
            if (conteudo.Length > TetoBytes)
                throw new ArgumentException(
                    $"O arquivo «{nome}» tem " +
                    $"{(conteudo.Length / 1024.0 / 1024.0).ToString("0.0", CultureInfo.GetCultureInfo("pt-BR"))} MB "
                    + $"e o limite por anexo é {TetoBytes / 1024 / 1024} MB. "
                    + "O anexo mora DENTRO da base de dados e viaja em cada backup — "
                    + "cada megabyte aqui é um megabyte de backup para sempre. "
                    + "Reduza a foto ou compacte o PDF.",
                    nameof(conteudo));

            // One timestamp serves both the row and the returned AnexoInfo.
            var agora = Agora();
            // The insert and last_insert_rowid run in one command on this connection, so the id
            // belongs to this row.
            var id = Conn.ExecuteScalar<long>(
                """
                INSERT INTO anexo(nome,mime,tamanho,conteudo,criado_em)
                VALUES(@nome,@mime,@tamanho,@conteudo,@agora);
                SELECT last_insert_rowid();
                """,
                new { nome, mime, tamanho = (long)conteudo.Length, conteudo, agora });
            return new AnexoInfo(id, nome, mime, conteudo.Length, agora);
        });

    public AnexoInfo? Info(long id) =>
        Timing.Run("Anexo.Info", () =>
            Conn.QuerySingleOrDefault<AnexoInfo>(
                """
                SELECT id AS Id, nome AS Nome, mime AS Mime,
                       tamanho AS Tamanho, criado_em AS CriadoEm
                FROM anexo WHERE id=@id
                """, new { id }));

    /// <summary>
    /// Null when no row has this id.
    /// </summary>
    public byte[]? Conteudo(long id) =>
        Timing.Run("Anexo.Conteudo", () =>
            Conn.ExecuteScalar<byte[]?>(
                "SELECT conteudo FROM anexo WHERE id=@id", new { id }));

    /// <summary>
    /// Liga o anexo ao lançamento e, se sobrava algum anexo antigo nele,
    /// o remove — o anexo mora num lançamento só.
    /// </summary>
    public void VincularALancamento(long lancamentoId, long anexoId) =>
        Timing.Run("Anexo.Vincular", () =>
        {
            // The old id has to be read before the UPDATE overwrites it. It is null when the
            // lancamento has no anexo or does not exist.
            var antigo = Conn.ExecuteScalar<long?>(
                "SELECT anexo_id FROM lancamento WHERE id=@lancamentoId",
                new { lancamentoId });
            Conn.Execute(
                "UPDATE lancamento SET anexo_id=@anexoId WHERE id=@lancamentoId",
                new { lancamentoId, anexoId });
            // Re-linking the same anexo must not delete the one just linked.
            if (antigo is { } a && a != anexoId)
                Conn.Execute("DELETE FROM anexo WHERE id=@a", new { a });
        });

    /// <summary>Liga o anexo à parcela (B-2.7).</summary>
    public void VincularAParcela(long parcelaId, long anexoId) =>
        Timing.Run("Anexo.VincularAParcela", () =>
        {
            // Same order as for the lancamento: read the old id first, then overwrite it, then
            // delete the old anexo.
            var antigo = Conn.ExecuteScalar<long?>(
                "SELECT anexo_id FROM parcela WHERE id=@parcelaId",
                new { parcelaId });
            Conn.Execute(
                "UPDATE parcela SET anexo_id=@anexoId WHERE id=@parcelaId",
                new { parcelaId, anexoId });
            if (antigo is { } a && a != anexoId)
                Conn.Execute("DELETE FROM anexo WHERE id=@a", new { a });
        });

    /// <summary>O anexo da parcela — ela mesma ou o do lançamento pai.</summary>
    public AnexoInfo? DaParcela(long parcelaId) =>
        Timing.Run("Anexo.DaParcela", () =>
            Conn.QuerySingleOrDefault<AnexoInfo>(
                """
                SELECT a.id AS Id, a.nome AS Nome, a.mime AS Mime,
                       a.tamanho AS Tamanho, a.criado_em AS CriadoEm
                FROM parcela p
                LEFT JOIN lancamento l ON l.id = p.lancamento_id
                JOIN anexo a ON a.id = COALESCE(p.anexo_id, l.anexo_id)
                WHERE p.id=@parcelaId
                """, new { parcelaId }));

    public void Desvincular(long lancamentoId) =>
        Timing.Run("Anexo.Desvincular", () =>
        {
            var anexoId = Conn.ExecuteScalar<long?>(
                "SELECT anexo_id FROM lancamento WHERE id=@lancamentoId",
                new { lancamentoId });
            // With nothing linked there is nothing to clear or delete.
            if (anexoId is not { } id)
                return;
            // The reference is cleared first, so the lancamento never points at an anexo row that
            // is already gone.
            Conn.Execute("UPDATE lancamento SET anexo_id=NULL WHERE id=@lancamentoId",
                new { lancamentoId });
            Conn.Execute("DELETE FROM anexo WHERE id=@a", new { a = id });
        });
}
