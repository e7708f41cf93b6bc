/*
 * Up creates serie_ipca_item, with one row per IPCA code and competencia month; IF NOT EXISTS lets
 * it run again. The CHECKs accept only all-digit codes of length 2, 4 or 7, one of three levels,
 * one of nine groups, and a competencia like '2024-03'; '2024-13' matches the GLOB but fails the
 * month range. UNIQUE (codigo, competencia) keeps one row per code per month, and the indexes
 * serve lookups by parent code within a month and by month alone.
 */
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

// A árvore do IPCA por competência: subgrupos, itens e subitens de cada grupo.
public sealed class M168_ArvoreDoIpca : IMigration
{
    public int Version => 168;
    public string Name => "arvore-do-ipca";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS serie_ipca_item (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    codigo       TEXT NOT NULL CHECK (length(codigo) IN (2,4,7) AND codigo NOT GLOB '*[^0-9]*'),
    nivel        TEXT NOT NULL CHECK (nivel IN ('subgrupo','item','subitem')),
    grupo        TEXT NOT NULL CHECK (grupo IN (
                     'alimentacao_e_bebidas','habitacao','artigos_de_residencia','vestuario',
                     'transportes','saude_e_cuidados_pessoais','despesas_pessoais','educacao',
                     'comunicacao')),
    pai_codigo   TEXT NOT NULL,
    nome         TEXT NOT NULL,
    competencia  TEXT NOT NULL
                 CHECK (competencia GLOB '[0-9][0-9][0-9][0-9]-[0-9][0-9]'
                        AND substr(competencia,6,2) BETWEEN '01' AND '12'),
    variacao     TEXT NOT NULL,
    peso_oficial TEXT NULL,
    fonte        TEXT NOT NULL,
    criado_em    TEXT NOT NULL,
    UNIQUE (codigo, competencia)
);
CREATE INDEX IF NOT EXISTS ix_serie_ipca_item_pai ON serie_ipca_item(pai_codigo, competencia);
CREATE INDEX IF NOT EXISTS ix_serie_ipca_item_comp ON serie_ipca_item(competencia);";
        cmd.ExecuteNonQuery();
    }
}
