/*
 * Rebuilds doacao to add doador_pessoa_id and to let tipo_destino take 'troca'. It reads the live
 * column names and returns early if doador_pessoa_id is already present. It maps every other
 * column to a fixed definition. It then passes ReconstrutorDeTabela the new CREATE TABLE along
 * with the list of existing columns.
 */
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M131 — a troca de dono do bem: `doacao` ganha doador_pessoa_id e
/// aceita o destino 'troca'.
///
/// Reconstrói `doacao` pelo ReconstrutorDeTabela.
/// </summary>
public sealed class M131_TrocaDeDonoDoBem : IMigration
{
    public int Version => 131;
    public string Name => "troca-de-dono-do-bem";
    public bool PrecisaFkDesligada => true;

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        var colunas = new List<string>();
        using (var q = conn.CreateCommand())
        {
            q.CommandText = "SELECT name FROM pragma_table_info('doacao');";
            using var r = q.ExecuteReader();
            while (r.Read()) colunas.Add(r.GetString(0));
        }
        // Detects an already applied rebuild by its new column. Without this check,
        // DefinicaoDaColuna would throw on doador_pessoa_id, since that column has no entry there.
        if (colunas.Contains("doador_pessoa_id")) return; // já aplicada

        // The list keeps the live column order and includes only columns that exist now.
        // doador_pessoa_id is added after them, so it becomes the last column.
        var lista = string.Join(",\n    ", colunas.Select(DefinicaoDaColuna));
        // Besides the new column, the new table adds table-level checks. Every row needs bem_id or
        // lancamento_id. Rows whose destination is 'dependente' or 'troca' must have
        // donatario_pessoa_id.
        ReconstrutorDeTabela.Reconstruir(conn, "doacao", @"
CREATE TABLE doacao_nova (
    " + lista + @",
    -- lote 93 (C-862): de quem ERA o bem na troca — o espelho lê o dono por data
    doador_pessoa_id          INTEGER NULL REFERENCES pessoa(id) ON DELETE RESTRICT,
    CHECK (bem_id IS NOT NULL OR lancamento_id IS NOT NULL),
    CHECK (tipo_destino <> 'dependente' OR donatario_pessoa_id IS NOT NULL),
    CHECK (tipo_destino <> 'troca' OR donatario_pessoa_id IS NOT NULL)
);", "doacao_nova", colunas);
    }

    /// <summary>
    /// Gives the rebuilt definition for each known column; the column CHECK on tipo_destino now
    /// lists 'troca'. Any column not listed throws InvalidOperationException, which stops the
    /// rebuild before the table is built.
    /// </summary>
    private static string DefinicaoDaColuna(string nome) => nome switch
    {
        "id"                        => "id INTEGER PRIMARY KEY AUTOINCREMENT",
        "bem_id"                    => "bem_id INTEGER NULL REFERENCES bem(id) ON DELETE RESTRICT",
        "lancamento_id"             => "lancamento_id INTEGER NULL REFERENCES lancamento(id) ON DELETE RESTRICT",
        "data"                      => "data TEXT NOT NULL",
        "tipo_destino"              => "tipo_destino TEXT NOT NULL CHECK (tipo_destino IN ('dependente','fora','troca'))",
        "donatario_pessoa_id"       => "donatario_pessoa_id INTEGER NULL REFERENCES pessoa(id) ON DELETE RESTRICT",
        "donatario_beneficiario_id" => "donatario_beneficiario_id INTEGER NULL REFERENCES beneficiario(id) ON DELETE RESTRICT",
        "valor"                     => "valor TEXT NOT NULL",
        "a_valor_de_mercado"        => "a_valor_de_mercado INTEGER NOT NULL DEFAULT 0 CHECK (a_valor_de_mercado IN (0,1))",
        "usufruto"                  => "usufruto TEXT NULL CHECK (usufruto IS NULL OR usufruto = 'nua_propriedade_usufruto_reservado')",
        "adiantamento_legitima"     => "adiantamento_legitima INTEGER NOT NULL DEFAULT 0 CHECK (adiantamento_legitima IN (0,1))",
        "criado_em"                 => "criado_em TEXT NOT NULL",
        _ => throw new InvalidOperationException(
            $"A coluna '{nome}' da tabela `doacao` não tem definição na M131. " +
            "Reconstruir sem conhecê-la a perderia em silêncio — acrescente-a aqui.")
    };
}
