using Dapper;
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace BRABELIX.Data.Services;

/// <summary>
/// O saldo que o <b>banco informou</b> numa conta, com a data.
/// </summary>
public sealed record SaldoInformadoPelaInstituicao(long ContaId, decimal Valor, string InformadoEm, string Fonte);

/// <summary>Lê e grava o saldo que a instituição informou para cada conta.</summary>
public sealed class SaldoDaInstituicao
{
    private readonly SqliteConnection _conn;

    public SaldoDaInstituicao(SqliteConnection conn) { _conn = conn; }

    public void Gravar(long contaId, decimal valor, string informadoEmIso, string fonte)
    {
        try
        {
            // This is an upsert keyed on conta_id. A newer report overwrites valor, date and fonte
            // together, so each conta keeps only its latest saldo.
            _conn.Execute(
                "INSERT INTO conta_saldo_instituicao(conta_id, valor, informado_em, fonte) VALUES(@contaId, @valor, @informadoEmIso, @fonte) ON CONFLICT(conta_id) DO UPDATE SET valor=excluded.valor, informado_em=excluded.informado_em, fonte=excluded.fonte",
                new { contaId, valor = valor.ToString(CultureInfo.InvariantCulture), informadoEmIso, fonte });
        }
        catch (SqliteException)
        {
            // Tabela ausente em base antiga = feature ausente: nada é gravado.
        }
    }

    public SaldoInformadoPelaInstituicao? Obter(long contaId)
    {
        try
        {
            var dado = _conn.QuerySingleOrDefault<(string Valor, string Em, string Fonte)?>(
                "SELECT valor AS Valor, informado_em AS Em, fonte AS Fonte FROM conta_saldo_instituicao WHERE conta_id=@contaId", new { contaId });
            // A missing row and a valor that will not parse both give null.
            return dado is { } d && decimal.TryParse(d.Valor, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v)
                ? new SaldoInformadoPelaInstituicao(contaId, v, d.Em, d.Fonte)
                : null;
        }
        catch (SqliteException)
        {
            // Any SqliteException also gives null, so callers see it the same as a conta with no
            // saldo.
            return null;
        }
    }
}
