/*
 * Keeps one row per data series in the SQLite table sincronizacao_serie, holding how far the
 * series is current and when it was extracted. Carimbar writes or overwrites that row, Todas reads
 * every row, and UltimaSincronizacao gives the latest extraction time.
 */
namespace BRABELIX.Data.Services;

using System.Collections.Generic;
using Dapper;
using Microsoft.Data.Sqlite;

/// <summary>Carimbos por série: "até quando está atualizado", sem disparar nada.</summary>
public sealed record CarimboDeSerie(string Serie, string DataValor, string ExtraidoEm);

public sealed class SincronizacaoService
{
    /// <summary>
    /// Kept as given; this class neither opens nor disposes the connection.
    /// </summary>
    private readonly SqliteConnection _conn;
    public SincronizacaoService(SqliteConnection conn) { _conn = conn; }

    /// <summary>
    /// An upsert keyed by serie. SQLite requires a unique constraint on serie for ON
    /// CONFLICT(serie), and a second call replaces both stored values.
    /// </summary>
    public void Carimbar(string serie, string dataValor, string extraidoEm)
        => _conn.Execute("""
            INSERT INTO sincronizacao_serie(serie, data_valor, extraido_em) VALUES(@serie, @dataValor, @extraidoEm)
            ON CONFLICT(serie) DO UPDATE SET data_valor = @dataValor, extraido_em = @extraidoEm;
            """, new { serie, dataValor, extraidoEm });

    /// <summary>
    /// Newest extraction comes first, ordered by extraido_em as stored.
    /// </summary>
    public IReadOnlyList<CarimboDeSerie> Todas()
        => _conn.Query<CarimboDeSerie>(
            "SELECT serie AS Serie, data_valor AS DataValor, extraido_em AS ExtraidoEm " +
            "FROM sincronizacao_serie ORDER BY extraido_em DESC").AsList();

    /// <summary>Última extração (qualquer série), ou null se nunca houve.</summary>
    public string? UltimaSincronizacao()
        => _conn.ExecuteScalar<string?>("SELECT MAX(extraido_em) FROM sincronizacao_serie");
}
