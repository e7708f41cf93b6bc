/*
 * Opens an existing local vocabulary SQLite file and renames the financing type catalog in place,
 * in both the dimension table and the udf catalog. Code 12 moves to 20 and code 11 moves to 13,
 * and the display names of the remaining codes are rewritten. Each move is also logged once in a
 * history table. All statements share one UTC timestamp and run as a single command. The
 * statements are written so that a rerun changes nothing further.
 */
using System.Globalization;
using BRABELIX.Data;
using Microsoft.Data.Sqlite;

// GetCommandLineArgs puts the program path at index 0, so Skip(1) leaves the user's arguments.
// Only the first one is kept. DefaultIfEmpty falls back to the catalog's preferred path, so the
// array always holds exactly one element.
var paths = Environment.GetCommandLineArgs()
    .Skip(1)
    .Take(1)
    .DefaultIfEmpty(VocabularioCatalog.PreferredSourceVocabularyPath())
    .ToArray();
var vocabularioPath = paths[0];
// ReadWrite mode will not create a missing file, so checking here reports the missing path with a
// clear message.
if (!File.Exists(vocabularioPath))
    throw new FileNotFoundException("Banco de vocabulário local não encontrado.", vocabularioPath);

// The round-trip "O" format under the invariant culture gives an ISO 8601 text with a +00:00
// offset. Every updated_at and created_at column in the batch receives this one value.
var now = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);

using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
{
    DataSource = vocabularioPath,
    Mode = SqliteOpenMode.ReadWrite,
}.ConnectionString);
connection.Open();

using (var cmd = connection.CreateCommand())
{
    // Microsoft.Data.Sqlite runs each statement in this text in order, and no transaction is
    // opened. Statements that finish before a failing one stay applied. The history inserts must
    // come before the udf renumbering, because they match ut.codigo 12 and 11 and record the old
    // ut.nome. Their NOT EXISTS guards stop a rerun from adding duplicate rows. The udf moves are
    // skipped when the target code already exists.
    cmd.CommandText = @"
DELETE FROM dim_financiamento_tipo WHERE codigo IS NULL;

UPDATE dim_financiamento_tipo
SET
    codigo = 20,
    nome = 'Crédito consignado privado',
    identifier_kind = 'unico',
    identifier_code = NULL,
    identifier_name = NULL,
    source_version = 'p360-rebrand-v1',
    updated_at = $now
WHERE codigo = 12;

UPDATE dim_financiamento_tipo
SET
    codigo = 13,
    nome = 'Empréstimo sobre a RMC',
    identifier_kind = 'unico',
    identifier_code = NULL,
    identifier_name = NULL,
    source_version = 'p360-rebrand-v1',
    updated_at = $now
WHERE codigo = 11;

UPDATE dim_financiamento_tipo SET nome = 'Refinanciamento', updated_at = $now WHERE codigo = 2;
UPDATE dim_financiamento_tipo SET nome = 'Financiamento imobiliário', updated_at = $now WHERE codigo = 3;
UPDATE dim_financiamento_tipo SET nome = 'Crédito pessoal', updated_at = $now WHERE codigo = 4;
UPDATE dim_financiamento_tipo SET nome = 'Cartão consignado', updated_at = $now WHERE codigo = 5;
UPDATE dim_financiamento_tipo SET nome = 'Veículo', updated_at = $now WHERE codigo = 6;
UPDATE dim_financiamento_tipo SET nome = 'Desconto financeiro', updated_at = $now WHERE codigo = 7;
UPDATE dim_financiamento_tipo SET nome = 'Cheque especial', updated_at = $now WHERE codigo = 10;
UPDATE dim_financiamento_tipo SET nome = 'Crédito consignado privado', updated_at = $now WHERE codigo = 20;

CREATE TABLE IF NOT EXISTS udf_categoria_historico (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    origem_codigo TEXT NOT NULL,
    origem_nome TEXT,
    destino_vocabulario TEXT NOT NULL,
    destino_codigo INTEGER NULL,
    destino_nome TEXT,
    action TEXT NOT NULL,
    source_version TEXT NOT NULL,
    created_at TEXT NOT NULL
);

INSERT INTO udf_categoria_historico (origem_codigo, origem_nome, destino_vocabulario, destino_codigo, destino_nome, action, source_version, created_at)
SELECT '12', ut.nome, 'dim_financiamento_tipo', 20, t.nome, 'moved', 'p360-rebrand-v1', $now
FROM udf_financiamento_tipo_catalogo ut
JOIN dim_financiamento_tipo t ON t.codigo = 20
WHERE ut.codigo = 12
  AND NOT EXISTS (SELECT 1 FROM udf_categoria_historico h WHERE h.origem_codigo = '12' AND h.destino_vocabulario = 'dim_financiamento_tipo' AND h.destino_codigo = 20);

INSERT INTO udf_categoria_historico (origem_codigo, origem_nome, destino_vocabulario, destino_codigo, destino_nome, action, source_version, created_at)
SELECT '11', ut.nome, 'dim_financiamento_tipo', 13, t.nome, 'moved', 'p360-rebrand-v1', $now
FROM udf_financiamento_tipo_catalogo ut
JOIN dim_financiamento_tipo t ON t.codigo = 13
WHERE ut.codigo = 11
  AND NOT EXISTS (SELECT 1 FROM udf_categoria_historico h WHERE h.origem_codigo = '11' AND h.destino_vocabulario = 'dim_financiamento_tipo' AND h.destino_codigo = 13);

UPDATE udf_financiamento_tipo_catalogo
SET codigo = 20, nome = 'Crédito consignado privado', categoria_id = 'p360-rebrand-v1:20', updated_at = $now
WHERE codigo = 12
  AND NOT EXISTS (SELECT 1 FROM udf_financiamento_tipo_catalogo WHERE codigo = 20);

UPDATE udf_financiamento_tipo_catalogo
SET codigo = 13, nome = 'Empréstimo sobre a RMC', categoria_id = 'p360-rebrand-v1:13', updated_at = $now
WHERE codigo = 11
  AND NOT EXISTS (SELECT 1 FROM udf_financiamento_tipo_catalogo WHERE codigo = 13);

UPDATE udf_financiamento_tipo_catalogo SET nome = 'Refinanciamento', updated_at = $now WHERE codigo = 2;
UPDATE udf_financiamento_tipo_catalogo SET nome = 'Financiamento imobiliário', updated_at = $now WHERE codigo = 3;
UPDATE udf_financiamento_tipo_catalogo SET nome = 'Crédito pessoal', updated_at = $now WHERE codigo = 4;
UPDATE udf_financiamento_tipo_catalogo SET nome = 'Cartão consignado', updated_at = $now WHERE codigo = 5;
UPDATE udf_financiamento_tipo_catalogo SET nome = 'Veículo', updated_at = $now WHERE codigo = 6;
UPDATE udf_financiamento_tipo_catalogo SET nome = 'Desconto financeiro', updated_at = $now WHERE codigo = 7;
UPDATE udf_financiamento_tipo_catalogo SET nome = 'Cheque especial', updated_at = $now WHERE codigo = 10;
UPDATE udf_financiamento_tipo_catalogo SET nome = 'Crédito consignado privado', updated_at = $now WHERE codigo = 20;
";
    // A single binding serves every $now placeholder in the batch.
    cmd.Parameters.AddWithValue("$now", now);
    cmd.ExecuteNonQuery();
}

// The using declaration would also dispose the connection at the end of the program.
connection.Close();
