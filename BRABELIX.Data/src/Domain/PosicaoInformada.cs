using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Domain;

/// <summary>Posição informada de uma aplicação: o valor lançado pelo usuário e a data em que passou a valer.</summary>
public static class PosicaoInformada
{
    /// <summary>Condição SQL que mantém só os eventos da aplicação datados depois da última posição informada.</summary>
    public const string DepoisDaPosicao = " AND evento_aplicacao.data > COALESCE((SELECT pi.posicao_em FROM aplicacao_financeira pi WHERE pi.id = evento_aplicacao.aplicacao_id), '')";

    /// <summary>Devolve <see cref="DepoisDaPosicao"/> quando a coluna <c>posicao_em</c> existe; senão, vazio.</summary>
    public static string Filtro(SqliteConnection conn)
    {
        // Schemas without the posicao_em column get no filter, so every event is kept.
        bool existe = conn.ExecuteScalar<long>("SELECT count(*) FROM pragma_table_info('aplicacao_financeira') WHERE name='posicao_em'") > 0;
        return existe ? DepoisDaPosicao : "";
    }

    private static bool TemHistorico(SqliteConnection conn)
        => conn.ExecuteScalar<long>("SELECT count(*) FROM sqlite_master WHERE type='table' AND name='posicao_informada_hist'") > 0;

    /// <summary>
    /// Grava a posição informada na data. Havendo a tabela de histórico, o valor anterior segue ali com a própria
    /// data e o novo recebe a data escolhida; já existindo posição da mesma data, prevalece a nova.
    /// </summary>
    public static void Registrar(SqliteConnection conn, long aplicacaoId, decimal valor, string dataIso)
    {
        var inv = CultureInfo.InvariantCulture;
        if (TemHistorico(conn))
        {
            var (valorAntigo, posicaoAntiga, dataAplicacao) = conn.QuerySingleOrDefault<(string? Valor, string? Posicao, string Data)>(
                "SELECT valor_aplicado AS Valor, posicao_em AS Posicao, data_aplicacao AS Data FROM aplicacao_financeira WHERE id=@aplicacaoId", new { aplicacaoId });
            // If no position was ever entered, the old value is dated at the investment date.
            string? dataAntiga = posicaoAntiga ?? dataAplicacao;
            // The old value is archived only under a full yyyy-MM-dd date strictly before the new
            // one. The ordinal comparison orders correctly only because both are ISO dates.
            if (valorAntigo != null && dataAntiga is { Length: 10 } && string.CompareOrdinal(dataAntiga, dataIso) < 0)
            {
                // OR IGNORE keeps a history row the table already holds for that date rather than
                // overwriting it.
                conn.Execute("INSERT OR IGNORE INTO posicao_informada_hist(aplicacao_id, data, valor) VALUES(@aplicacaoId, @d, @v)",
                    new { aplicacaoId, d = dataAntiga, v = valorAntigo });
            }

            conn.Execute("INSERT OR REPLACE INTO posicao_informada_hist(aplicacao_id, data, valor) VALUES(@aplicacaoId, @dataIso, @v)",
                new { aplicacaoId, dataIso, v = valor.ToString(inv) });
        }

        // This runs even without the history table. The value is written in invariant culture so
        // it can be parsed back the same way.
        conn.Execute("UPDATE aplicacao_financeira SET valor_aplicado=@v, posicao_em=@dataIso WHERE id=@aplicacaoId",
            new { v = valor.ToString(inv), dataIso, aplicacaoId });
    }

    /// <summary>A posição informada em vigor na data: a mais recente até ela, com a data em que foi informada e o valor informado.</summary>
    public static (string Data, decimal Valor)? UltimaAte(SqliteConnection conn, long aplicacaoId, string ateIso)
    {
        if (!TemHistorico(conn))
        {
            return null;
        }

        // The text comparison on data relies on ISO dates. When no row is found, the nullable
        // tuple comes back null.
        var achado = conn.QueryFirstOrDefault<(string? Data, string? Valor)?>(
            "SELECT data, valor FROM posicao_informada_hist WHERE aplicacao_id=@aplicacaoId AND data <= @ateIso ORDER BY data DESC LIMIT 1",
            new { aplicacaoId, ateIso });
        // A stored value that doesn't parse gives null instead of an exception.
        return achado is { } t && decimal.TryParse(t.Valor, NumberStyles.Number, CultureInfo.InvariantCulture, out var valor) ? (t.Data!, valor) : null;
    }
}
