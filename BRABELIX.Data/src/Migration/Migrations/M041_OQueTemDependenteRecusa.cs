/*
 * Rebuilds previsto and orcamento so that their foreign keys to conta and categoria use ON DELETE
 * RESTRICT, while keeping their rows. For each table it reads the current column names and maps
 * each one to a fixed definition. It then passes a CREATE TABLE for a _nova copy, along with the
 * column list, to ReconstrutorDeTabela.Reconstruir. A column with no definition throws, which
 * aborts the rebuild instead of silently dropping that column.
 */
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M041 — O que tem dependente RECUSA EM DEFINIÇÃO (ADR 0079).
/// </summary>
/// <remarks>
/// <para><c>previsto</c> e <c>orcamento</c> são reconstruídos com <c>ON DELETE RESTRICT</c>
/// nas FKs de <c>conta</c> e <c>categoria</c>: o banco recusa apagar o que tem dependente,
/// como já faz o código de produção.</para>
/// </remarks>
public sealed class M041_OQueTemDependenteRecusa : IMigration
{
    public int Version => 41;
    public string Name => "o-que-tem-dependente-recusa";

    /// <summary>
    /// Like M040, this declares that the rebuild must run with foreign keys switched off.
    /// </summary>
    public bool PrecisaFkDesligada => true;

    public void Up(SqliteConnection conn)
    {
        Reconstruir(conn, "previsto");
        Reconstruir(conn, "orcamento");
    }

    private static void Reconstruir(SqliteConnection conn, string tabela)
    {
        var colunas = new List<string>();
        using (var sel = conn.CreateCommand())
        {
            // The table name is placed directly into the SQL text; it is only ever one of the two
            // literals that Up passes in.
            sel.CommandText = $"SELECT name FROM pragma_table_info('{tabela}');";
            using var r = sel.ExecuteReader();
            while (r.Read()) colunas.Add(r.GetString(0));
        }

        string cols = string.Join(",\n    ",
            colunas.Select(c => DefinicaoDaColuna(tabela, c)));

        // A constraint over several columns can't sit inside one column's definition, so
        // orcamento's uniqueness over category, year and month is added after the columns.
        // previsto gets no such clause. For orcamento's six known columns, the body becomes six
        // definitions followed by this clause.
        string uniqueOrcamento = tabela == "orcamento"
            ? ",\n    UNIQUE (categoria_id, ano, mes)"
            : "";

        ReconstrutorDeTabela.Reconstruir(conn, tabela, $@"
CREATE TABLE {tabela}_nova (
    {cols}{uniqueOrcamento}
);", $"{tabela}_nova", colunas, null);
    }

    /// <summary>O DDL REAL de cada coluna (o mesmo modo de ditar da <c>M040</c>).</summary>
    private static string DefinicaoDaColuna(string tabela, string c) => tabela switch
    {
        "previsto" => c switch
        {
            "id" => "id INTEGER PRIMARY KEY AUTOINCREMENT",
            "tipo" => "tipo TEXT NOT NULL CHECK (tipo IN ('recorrencia','pagar','receber','agenda'))",
            "conta_id" => "conta_id INTEGER REFERENCES conta(id) ON DELETE RESTRICT",
            "categoria_id" => "categoria_id INTEGER REFERENCES categoria(id) ON DELETE RESTRICT",
            "data" => "data TEXT NOT NULL",
            "valor" => "valor TEXT NOT NULL",
            "descricao" => "descricao TEXT",
            "grupo" => "grupo TEXT",
            "baixado_lancamento_id" => "baixado_lancamento_id INTEGER REFERENCES lancamento(id) ON DELETE SET NULL",
            "criado_em" => "criado_em TEXT NOT NULL",
            _ => throw new InvalidOperationException(
                $"Coluna desconhecida em {tabela}: «{c}» — a M041 precisa DECIDIR a definição dela, não presumir."),
        },
        "orcamento" => c switch
        {
            "id" => "id INTEGER PRIMARY KEY AUTOINCREMENT",
            "categoria_id" => "categoria_id INTEGER NOT NULL REFERENCES categoria(id) ON DELETE RESTRICT",
            "ano" => "ano INTEGER NOT NULL",
            "mes" => "mes INTEGER NOT NULL",
            "valor_orcado" => "valor_orcado TEXT NOT NULL",
            "criado_em" => "criado_em TEXT NOT NULL",
            _ => throw new InvalidOperationException(
                $"Coluna desconhecida em {tabela}: «{c}» — a M041 precisa DECIDIR a definição dela, não presumir."),
        },
        _ => throw new InvalidOperationException(
            $"Coluna desconhecida em {tabela}: «{c}» — a M041 precisa DECIDIR a definição dela, não presumir."),
    };
}
