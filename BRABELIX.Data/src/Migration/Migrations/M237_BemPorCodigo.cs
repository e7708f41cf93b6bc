using Dapper;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// O CONCEITO PROPRIO do bem ·achado na rede B3 cruzada com o de fora · o que a INDEXR
/// organizaria o que NAO e um item do titular. FORA do IDENTIDADE-DO-ROTEAMENTO,
/// pela mesma razao do FundoAcoes, SituacaoDeclaradaDaConta e IsencaoDeIR. ADR-014 secao 6.4.
/// </summary>
public sealed class M237_BemPorCodigo : IMigration
{
    public int Version => 237;
    public string Name => "bem-por-codigo";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        // IF NOT EXISTS makes a rerun harmless. The CHECK accepts a five-character code with a dot
        // in the third place, such as '04.03', and rejects a blank discriminacao. UNIQUE (item_id,
        // ano) allows one value per item per year.
        conn.Execute(@"
CREATE TABLE IF NOT EXISTS bem_por_codigo (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    pessoa_id       INTEGER NULL REFERENCES pessoa(id),
    grupo_codigo    TEXT    NOT NULL CHECK (length(grupo_codigo) = 5 AND substr(grupo_codigo, 3, 1) = '.'),
    pais            TEXT    NOT NULL DEFAULT '105',
    documento       TEXT    NULL,
    discriminacao   TEXT    NOT NULL CHECK (length(trim(discriminacao)) > 0),
    origem_id       INTEGER NULL,
    criado_em       TEXT    NOT NULL
);
CREATE TABLE IF NOT EXISTS bem_por_codigo_situacao (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    item_id         INTEGER NOT NULL REFERENCES bem_por_codigo(id),
    ano             INTEGER NOT NULL CHECK (ano BETWEEN 1900 AND 2999),
    valor           TEXT    NOT NULL,
    UNIQUE (item_id, ano)
);
CREATE INDEX IF NOT EXISTS ix_bem_por_codigo_pessoa ON bem_por_codigo(pessoa_id);");
    }
}
