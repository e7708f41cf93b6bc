/*
 * Adds nullable columns for the declared group code, declared year and prior declared value to
 * aplicacao_financeira and conta, and group code and country to bem, each only where its table
 * exists and the column is still absent, so running it again changes nothing.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>Os campos da declaração que a viagem passa a guardar, pedidos pela
/// revisão de US-015 antes da foto-declaração (RT-187, passo b).</summary>
public sealed class M230_OQueADeclaracaoTrouxe : IMigration
{
    public int Version => 230;
    public string Name => "o-que-a-declaracao-trouxe";

    public void Up(SqliteConnection conn)
    {
        // Returns quietly when the table is missing; every added column is nullable, so existing
        // rows keep NULL.
        void Coluna(string tabela, string coluna, string tipo)
        {
            if ((int)conn.ExecuteScalar<long>(
                    "SELECT count(*) FROM sqlite_master WHERE type='table' AND name=@tabela",
                    new { tabela }) == 0)
                return;
            if ((int)conn.ExecuteScalar<long>(
                    $"SELECT count(*) FROM pragma_table_info('{tabela}') WHERE name=@coluna",
                    new { coluna }) == 0)
                conn.Execute($"ALTER TABLE {tabela} ADD COLUMN {coluna} {tipo} NULL;");
        }

        // When one table is absent, the other still gets its columns.
        foreach (var tabela in new[] { "aplicacao_financeira", "conta" })
        {
            Coluna(tabela, "grupo_codigo", "TEXT");
            Coluna(tabela, "ano_declarado", "INTEGER");
            Coluna(tabela, "anterior_declarado", "TEXT");
        }
        Coluna("bem", "grupo_codigo", "TEXT");
        Coluna("bem", "pais", "TEXT");
    }
}
