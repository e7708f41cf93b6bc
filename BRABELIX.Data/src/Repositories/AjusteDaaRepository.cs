/*
 * Reads and writes yearly adjustment values keyed by field name, for the year's holder in
 * ajuste_daa and for one person in ajuste_daa_titular. Values are stored as invariant-culture text
 * and parsed back to decimal. Writing null deletes the row, and any other value upserts it with a
 * fresh criado_em from Agora(). Each call runs inside Timing.Run under its own label.
 */
using System.Globalization;
using Dapper;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Repositories;

public sealed class AjusteDaaRepository : RepositorioBase
{
    public AjusteDaaRepository(SqliteConnection conn, TimedExecutor? timing = null) : base(conn, timing) { }

    /// <summary>Todos os ajustes do <b>titular do ano</b>, por campo.</summary>
    public IReadOnlyDictionary<string, decimal> DoAno(int ano)
    {
        // Returns an empty dictionary when the year has no rows. A valor text that is not an
        // invariant-culture number makes decimal.Parse throw; "12.5", for example, reads as 12.5
        // on any machine culture.
        return Timing.Run("AjusteDaa.DoAno", () =>
            Conn.Query<(string Campo, string Valor)>(
                    "SELECT campo AS Campo, valor AS Valor FROM ajuste_daa WHERE ano=@ano", new { ano })
                .ToDictionary(x => x.Campo, x => decimal.Parse(x.Valor, CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Ajustes de UM titular no ano, por campo (<c>ajuste_daa_titular</c>).
    /// Campo sem linha não aparece no dicionário.
    /// </summary>
    public IReadOnlyDictionary<string, decimal> DoAno(int ano, long titularId)
    {
        // Same mapping as the holder-wide overload, but filtered by pessoa_id, so other people's
        // rows for that year are never returned.
        return Timing.Run("AjusteDaa.DoAnoDoTitular", () =>
            Conn.Query<(string Campo, string Valor)>(
                    "SELECT campo AS Campo, valor AS Valor FROM ajuste_daa_titular " +
                    "WHERE ano=@ano AND pessoa_id=@titularId", new { ano, titularId })
                .ToDictionary(x => x.Campo, x => decimal.Parse(x.Valor, CultureInfo.InvariantCulture)));
    }

    /// <summary>Grava (ou remove, com valor nulo) o ajuste de UM titular no ano.</summary>
    public void Definir(int ano, string campo, decimal? valor, long titularId)
    {
        Timing.Run("AjusteDaa.DefinirDoTitular", () =>
        {
            // Null means removal; if no row matches, the DELETE affects zero rows and nothing else
            // happens.
            if (valor is null)
                return Conn.Execute("DELETE FROM ajuste_daa_titular WHERE ano=@ano AND campo=@campo AND pessoa_id=@titularId",
                    new { ano, campo, titularId });
            // Upsert on (ano, campo, pessoa_id): a second call for the same key overwrites valor
            // and criado_em instead of failing, and 1234.50m is stored as "1234.50".
            return Conn.Execute(
                "INSERT INTO ajuste_daa_titular(ano,campo,pessoa_id,valor,criado_em) " +
                "VALUES(@ano,@campo,@titularId,@valor,@agora) " +
                "ON CONFLICT(ano,campo,pessoa_id) DO UPDATE SET valor=excluded.valor, criado_em=excluded.criado_em",
                new { ano, campo, titularId, valor = valor.Value.ToString(CultureInfo.InvariantCulture), agora = Agora() });
        });
    }

    /// <summary>Grava (ou remove, com valor nulo) um ajuste do titular do ano.</summary>
    public void Definir(int ano, string campo, decimal? valor)
    {
        Timing.Run("AjusteDaa.Definir", () =>
        {
            if (valor is null)
                return Conn.Execute("DELETE FROM ajuste_daa WHERE ano=@ano AND campo=@campo", new { ano, campo });
            // Invariant formatting keeps the point separator that DoAno parses back.
            return Conn.Execute(
                "INSERT INTO ajuste_daa(ano,campo,valor,criado_em) VALUES(@ano,@campo,@valor,@agora) " +
                "ON CONFLICT(ano,campo) DO UPDATE SET valor=excluded.valor, criado_em=excluded.criado_em",
                new { ano, campo, valor = valor.Value.ToString(CultureInfo.InvariantCulture), agora = Agora() });
        });
    }
}
