using Microsoft.Data.Sqlite;
using BRABELIX.Vocabulario;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M036 — Moeda de catálogo ISO 4217 e <c>conta.moeda_id</c> (ADR 0054).
/// </summary>
/// <remarks>
/// <para>O catálogo ISO é semeado a partir de <c>CatalogoDeMoedas</c>; as moedas que só o
/// usuário conhece ficam <c>origem='usuario'</c>.</para>
/// </remarks>
public sealed class M036_MoedaDeCatalogo : IMigration
{
    public int Version => 36;

    public string Name => "moeda-catalogo-iso4217-conta-moeda-id";

    public void Up(SqliteConnection conn)
    {
        using (var ddl = conn.CreateCommand())
        {
            // iso is UNIQUE NOCASE, so "usd" and "USD" are one row. With INSERT OR IGNORE, the
            // first spelling inserted wins.
            ddl.CommandText = @"
CREATE TABLE IF NOT EXISTS moeda (
    id        INTEGER PRIMARY KEY AUTOINCREMENT,
    iso       TEXT NOT NULL UNIQUE COLLATE NOCASE,   -- ISO 4217 nas de sistema; o texto do usuário nas dele
    nome      TEXT NOT NULL,
    pais_iso2 TEXT,                                   -- a ADR 0047: a conta DERIVA a bandeira da moeda
    origem    TEXT NOT NULL DEFAULT 'sistema' CHECK (origem IN ('sistema','usuario'))
);
ALTER TABLE conta ADD COLUMN moeda_id INTEGER REFERENCES moeda(id);";
            ddl.ExecuteNonQuery();
        }

        // Semente: o catálogo legal embarcado. INSERT OR IGNORE — idempotente.
        foreach (MoedaDoCatalogo m in CatalogoDeMoedas.Semente)
        {
            using var ins = conn.CreateCommand();
            ins.CommandText =
                @"INSERT OR IGNORE INTO moeda(iso,nome,pais_iso2,origem) VALUES(@i,@n,@p,'sistema')";
            ins.Parameters.AddWithValue("@i", m.Iso);
            ins.Parameters.AddWithValue("@n", m.Nome);
            ins.Parameters.AddWithValue("@p", m.PaisIso2);
            ins.ExecuteNonQuery();
        }

        // As contas com `moeda` não-nula: CASA o ISO do catálogo; o texto que sobrou nasce em
        // catálogo como 'usuario' — DEVOLVIDO, não apagado.
        using var mig = conn.CreateCommand();
        // The steps are match, then add the leftovers as 'usuario', then match again. The
        // comparison uses the iso column's NOCASE collation, so " brl " trims to "brl" and matches
        // "BRL". NULL or blank moeda leaves moeda_id NULL. Spellings differing only in case
        // collapse into one user row.
        mig.CommandText = @"
UPDATE conta SET moeda_id = (SELECT m.id FROM moeda m WHERE m.iso = TRIM(conta.moeda))
WHERE moeda IS NOT NULL AND TRIM(moeda) <> '';

INSERT OR IGNORE INTO moeda(iso,nome,origem)
SELECT DISTINCT TRIM(moeda), TRIM(moeda), 'usuario' FROM conta
WHERE moeda_id IS NULL AND moeda IS NOT NULL AND TRIM(moeda) <> '';

UPDATE conta SET moeda_id = (SELECT m.id FROM moeda m WHERE m.iso = TRIM(conta.moeda))
WHERE moeda_id IS NULL AND moeda IS NOT NULL AND TRIM(moeda) <> '';";
        mig.ExecuteNonQuery();
    }
}
