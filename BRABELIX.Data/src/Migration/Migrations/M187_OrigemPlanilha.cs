using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// V2-11-08 — a lista dos tipos de origem de importação é um CHECK, e ele não
/// aceitava planilha. O SQLite não tem ALTER TABLE que reescreva a constraint,
/// então a tabela origem_import é reconstruída com o CHECK novo, com as chaves
/// estrangeiras desligadas.
///
/// As colunas são lidas de pragma_table_info antes da reconstrução; uma coluna
/// sem definição conhecida interrompe a migração em vez de se perder.
/// Depois, cria a categoria de contrapartida da planilha, se a categoria pai
/// existir e ela ainda não.
/// </summary>
public sealed class M187_OrigemPlanilha : IMigration
{
    /// <summary>
    /// This is the same code the insert below writes as a literal, so changing one means changing
    /// the other.
    /// </summary>
    public const string CodigoContrapartida = "V2-11-05-08";

    public int Version => 187;
    public string Name => "origem-import-aceita-planilha";

    /// <summary>
    /// The rebuild drops and recreates origem_import, so foreign keys must be off or rows that
    /// reference it would fail the check or be affected during the swap.
    /// </summary>
    public bool PrecisaFkDesligada => true;

    public void Up(SqliteConnection conn)
    {
        // Column names are read in table order, so the new table keeps the same column order as
        // the old one.
        var nomes = new System.Collections.Generic.List<string>();
        using (var leitura = conn.CreateCommand())
        {
            leitura.CommandText =
                "SELECT name FROM pragma_table_info('origem_import');";
            using var r = leitura.ExecuteReader();
            while (r.Read()) nomes.Add(r.GetString(0));
        }
        // Any column missing from DefinicaoDaColuna throws here, before the rebuild starts, so the
        // original table stays untouched.
        var colunas = string.Join(",\n    ", nomes.Select(DefinicaoDaColuna));
        // Each type is wrapped in quotes, for example 'ofx','nota',...,'planilha', to form the
        // CHECK list.
        var tipos = string.Join(",", Tipos.Select(t => "'" + t + "'"));

        ReconstrutorDeTabela.Reconstruir(conn, "origem_import", $@"
CREATE TABLE origem_import_nova (
    {colunas},
    CHECK (tipo IN ({tipos}))
);", "origem_import_nova", nomes);

        using var contrapartida = conn.CreateCommand();
        // The WHERE clause makes the insert run only when the parent category V2-11-05 exists and
        // V2-11-05-08 does not, so reruns add nothing.
        contrapartida.CommandText = @"
INSERT INTO categoria (nome, pai_id, natureza, ativa, criado_em, codigo, grupo, nao_consumo, natureza_orcamento, kakeibo)
SELECT 'contrapartida da planilha', (SELECT id FROM categoria WHERE codigo = 'V2-11-05'), 'nao_consumo', 1, datetime('now'), 'V2-11-05-08', 'Finanças', 1, 'fora_da_cesta', 'fora_da_cesta'
WHERE NOT EXISTS (SELECT 1 FROM categoria WHERE codigo = 'V2-11-05-08')
  AND EXISTS (SELECT 1 FROM categoria WHERE codigo = 'V2-11-05');";
        contrapartida.ExecuteNonQuery();
    }

    /// <summary>A definição de cada coluna conhecida de origem_import, usada
    /// no CREATE da tabela reconstruída.</summary>
    static string DefinicaoDaColuna(string nome) => nome switch
    {
        "id" => "id INTEGER PRIMARY KEY AUTOINCREMENT",
        "tipo" => "tipo TEXT NOT NULL",
        "arquivo_nome" => "arquivo_nome TEXT",
        "arquivo_hash" => "arquivo_hash TEXT",
        "layout" => "layout TEXT",
        "importado_em" => "importado_em TEXT NOT NULL",
        _ => throw new System.InvalidOperationException(
            "A coluna '" + nome + "' da tabela `origem_import` não tem definição na M187. Reconstruir sem conhecê-la a perderia em silêncio — acrescente-a aqui."),
    };

    /// <summary>Os tipos aceitos pelo CHECK de origem_import.</summary>
    public static readonly IReadOnlyList<string> Tipos = new[] {
        "ofx", "nota", "lote-manual", "open-finance",
        "avenue", "b3", "dirpf", "planilha",
    };

}
