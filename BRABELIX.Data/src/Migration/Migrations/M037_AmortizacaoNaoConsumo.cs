using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M037 — Categoria 🔒 amortização de financiamento (<c>nao_consumo=1</c>): a parte de principal
/// da parcela casa no motor sem depender da heurística de descrição (ADR 0036).
/// </summary>
public sealed class M037_AmortizacaoNaoConsumo : IMigration
{
    public int Version => 37;

    public string Name => "categoria-amortizacao-de-financiamento-nao-consumo";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // NOT EXISTS keeps a rerun from duplicating the row. If V2-11-02 is absent, the subquery
        // yields NULL and the category is inserted as top-level. datetime('now') is UTC with a
        // space separator, not a 'T'.
        cmd.CommandText = """
            INSERT INTO categoria (nome, pai_id, natureza, ativa, criado_em, codigo, nao_consumo)
            SELECT 'amortização de financiamento',
                   (SELECT id FROM categoria WHERE codigo = 'V2-11-02'),
                   'nao_consumo', 1, datetime('now'), 'V2-11-02-03', 1
            WHERE NOT EXISTS (SELECT 1 FROM categoria WHERE codigo = 'V2-11-02-03');
            """;
        cmd.ExecuteNonQuery();
    }
}
