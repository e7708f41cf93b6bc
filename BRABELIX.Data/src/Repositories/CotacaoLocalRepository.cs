using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Repositories;

/// <summary>Tabela `cotacao_local` — fatos importados ou manuais, lidos antes de qualquer rede.</summary>
public sealed class CotacaoLocalRepository(Microsoft.Data.Sqlite.SqliteConnection conn, Infra.TimedExecutor? timing = null) : RepositorioBase(conn, timing)
{
    private const string Cols = "id AS Id, ativo_ref AS AtivoRef, data AS Data, valor AS Valor, fonte AS Fonte, carimbo AS Carimbo, criado_em AS CriadoEm, provedor AS Provedor";

    public CotacaoLocal Inserir(CotacaoLocal c) => Timing.Run("CotacaoLocal.Inserir", () =>
    {
        var agora = Agora();
        var id = Conn.ExecuteScalar<long>(
            "INSERT INTO cotacao_local(ativo_ref,data,valor,fonte,carimbo,criado_em,provedor) " +
            "VALUES(@AtivoRef,@Data,@Valor,@Fonte,@Carimbo,@Agora,@Provedor); SELECT last_insert_rowid();",
            new
            {
                c.AtivoRef,
                c.Data,
                c.Valor,
                c.Fonte,
                c.Carimbo,
                Agora = agora,
                c.Provedor
            });
        // Returns a copy carrying the new id and timestamp; the record passed in keeps its old
        // values.
        return c with { Id = id, CriadoEm = agora };
    });

    /// <summary>
    /// Several rows can share an asset and date. Manual wins; among the non-manual ones the pick is
    /// unspecified.
    /// </summary>
    public CotacaoLocal? Oficial(string ativoRef, string data) => Timing.Run("CotacaoLocal.Oficial", () =>
        Conn.QuerySingleOrDefault<CotacaoLocal?>(
            $"SELECT {Cols} FROM cotacao_local WHERE ativo_ref=@ativoRef AND data=@data " +
            "ORDER BY CASE fonte WHEN 'manual' THEN 0 ELSE 1 END LIMIT 1", new { ativoRef, data }));

    // Rede de segurança da cotação obrigatória (ARQ §15.2.B): a última cotação de até `janelaDias` dias antes da data informada.
    public CotacaoLocal? UltimaAte(string ativoRef, string data, int janelaDias) => Timing.Run("CotacaoLocal.UltimaAte", () =>
    {
        // Only the exact yyyy-MM-dd form is accepted. Any other input returns null instead of
        // throwing, so the caller sees "no quote".
        if (!DateOnly.TryParseExact(data, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
        {
            return null;
        }
        // Ranges compare as text, which only works because every date is stored as yyyy-MM-dd and
        // that format sorts the same way as the calendar. With janelaDias 7 the window spans eight
        // days, both ends inclusive. A negative window puts desde after data, so nothing is found.
        var desde = d.AddDays(-janelaDias).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The most recent date in the window wins. On a tie for that date, the manual quote beats
        // the others.
        return Conn.QuerySingleOrDefault<CotacaoLocal?>(
            $"SELECT {Cols} FROM cotacao_local WHERE ativo_ref=@ativoRef AND data<=@data AND data>=@desde " +
            "ORDER BY data DESC, CASE fonte WHEN 'manual' THEN 0 ELSE 1 END LIMIT 1", new { ativoRef, data, desde });
    });

    /// <summary>
    /// The source is part of the key, so a manual and a snapshot quote for the same day are
    /// separate rows.
    /// </summary>
    public CotacaoLocal? Existente(string ativoRef, string data, string fonte) => Timing.Run("CotacaoLocal.Existente", () =>
        Conn.QuerySingleOrDefault<CotacaoLocal?>(
            $"SELECT {Cols} FROM cotacao_local WHERE ativo_ref=@ativoRef AND data=@data AND fonte=@fonte LIMIT 1", new { ativoRef, data, fonte }));

    /// <summary>Já existe algum registro deste provedor para os ativos — cobre histórico longo (ARQ §15.2.A).</summary>
    public bool HaDoProvedor(string provedor, IReadOnlyCollection<string> ativos) => Timing.Run("CotacaoLocal.HaDoProvedor", () =>
    {
        // An empty list returns early and never reaches the IN clause.
        if (ativos.Count == 0)
        {
            return false;
        }

        // Asset refs are trimmed, upper-cased and de-duplicated, so stored ativo_ref must already
        // be upper-case to match. The provider is compared case-insensitively.
        return Conn.ExecuteScalar<long>(
            "SELECT count(*) FROM cotacao_local WHERE lower(provedor)=lower(@provedor) AND ativo_ref IN @ativos",
            new { provedor, ativos = ativos.Select(a => a.Trim().ToUpperInvariant()).Distinct().ToArray() }) > 0;
    });

    // Substitui inteira uma publicação: o provedor recalcula o dia recente, e o registro antigo dá lugar ao novo.
    public int ApagarDoProvedor(string provedor) => Timing.Run("CotacaoLocal.ApagarDoProvedor", () =>
        Conn.Execute("DELETE FROM cotacao_local WHERE fonte='snapshot' AND lower(provedor)=lower(@provedor)", new { provedor }));

    /// <summary>
    /// The fonte filter means a manual id passed here changes nothing, with no error.
    /// </summary>
    public void RevisarSnapshot(long id, decimal valor, string carimbo, string provedor) => Timing.Run("CotacaoLocal.RevisarSnapshot", () =>
        Conn.Execute(
            "UPDATE cotacao_local SET valor=@valor, carimbo=@carimbo, provedor=@provedor WHERE id=@id AND fonte='snapshot'",
            new { id, valor, carimbo, provedor }));

    // A escolha do titular (ARQ §15.4.E) sobrepõe o snapshot — mas nunca um registro manual de outra identidade.
    public void TrocarManual(long id, decimal valor, string carimbo) => Timing.Run("CotacaoLocal.TrocarManual", () =>
        Conn.Execute(
            // Guarda na camada de dado: o SQL só mexe em registro manual, mesmo chamado por engano com outro id.
            "UPDATE cotacao_local SET valor=@valor, carimbo=@carimbo WHERE id=@id AND fonte='manual'",
            new { id, valor, carimbo }));
}
