/*
 * Retires the legacy category plan and seeds the new three-level tree from a CSV embedded in the
 * assembly. Aposentar runs first, so it sees only rows that existed before the seed. Semear then
 * inserts the rows level by level. Each new row id goes into a code-to-id map, which the next
 * level uses to find its parent.
 */
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M032 — Semente das categorias v2 em três níveis: aposenta o plano legado e semeia a
/// árvore nova a partir do CSV embarcado.
/// </summary>
public sealed class M032_SementeCategoriasV2 : IMigration
{
    /// <summary>Caminho do recurso embarcado com a semente.</summary>
    public const string Recurso = "BRABELIX.Data.Semente.categorias_v2_semente.csv";

    /// <summary>A vigência carimbada nas categorias semeadas e nas aposentadas.</summary>
    public const string Vigencia = "2026-08-05";

    /// <summary>O prefixo que distingue o plano vivo do legado.</summary>
    public const string PrefixoV2 = "V2-";

    /// <summary>O sufixo que marca a categoria aposentada na UI.</summary>
    public const string SufixoArquivada = " (plano v1)";

    public int Version => 32;
    public string Name => "semente-categorias-v2-tres-niveis";

    public void Up(SqliteConnection conn)
    {
        Aposentar(conn);
        Semear(conn);
    }

    /// <summary>
    /// A category is legacy when it has a code that does not start with PrefixoV2. Rows with a NULL
    /// code are left alone. SQLite LIKE ignores ASCII case, so 'v2-' codes are kept too.
    /// </summary>
    private static void Aposentar(SqliteConnection conn)
    {
        var legadas = new List<(long Id, string Nome)>();
        using (var sel = conn.CreateCommand())
        {
            sel.CommandText = "SELECT id, nome FROM categoria WHERE codigo IS NOT NULL AND codigo NOT LIKE $pref;";
            sel.Parameters.AddWithValue("$pref", PrefixoV2 + "%");
            using var r = sel.ExecuteReader();
            while (r.Read()) legadas.Add((r.GetInt64(0), r.GetString(1)));
        }

        foreach (var (id, nome) in legadas)
        {
            long usos;
            using (var cnt = conn.CreateCommand())
            {
                // Adds up the references from the three tables that point at the category. Zero
                // means deleting it orphans nothing; any other count keeps the row for history.
                cnt.CommandText = @"SELECT (SELECT COUNT(*) FROM lancamento WHERE categoria_id = $id)
                      + (SELECT COUNT(*) FROM previsto   WHERE categoria_id = $id)
                      + (SELECT COUNT(*) FROM orcamento  WHERE categoria_id = $id);";
                cnt.Parameters.AddWithValue("$id", id);
                usos = (long)cnt.ExecuteScalar()!;
            }

            using var upd = conn.CreateCommand();
            if (usos == 0)
            {
                upd.CommandText = "DELETE FROM categoria WHERE id = $id;";
                upd.Parameters.AddWithValue("$id", id);
            }
            else
            {
                upd.CommandText = "UPDATE categoria SET ativa = 0, vigencia_fim = $vig, nome = $nome WHERE id = $id;";
                upd.Parameters.AddWithValue("$id", id);
                upd.Parameters.AddWithValue("$vig", Vigencia);
                // The suffix is added only when it is missing, so a name already ending in
                // SufixoArquivada is not marked twice.
                upd.Parameters.AddWithValue(
                    "$nome",
                    nome.EndsWith(SufixoArquivada, StringComparison.Ordinal) ? nome : nome + SufixoArquivada);
            }

            upd.ExecuteNonQuery();
        }
    }

    private static void Semear(SqliteConnection conn)
    {
        // If the resource is missing, this throws and aborts the migration rather than leaving the
        // database with no category tree.
        using var stream = typeof(M032_SementeCategoriasV2).GetTypeInfo().Assembly
                                .GetManifestResourceStream(Recurso)
            ?? throw new InvalidOperationException(
                $"A semente '{Recurso}' não está embarcada no assembly. Ela é gerada por "
                + "`tools/gera_semente_categorias_v2.py` do plano do dono em `docs/modelos/` — "
                + "sem ela o BRABELIX nasceria SEM ÁRVORE DE CATEGORIAS, e nascer em branco é o "
                + "defeito que esta migration existe para não repetir.");

        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        // Taken once, so every seeded row gets the same creation time.
        string agora = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");
        reader.ReadLine();   // cabeçalho, mantido no arquivo para a leitura

        var porCodigo = new Dictionary<string, long>(StringComparer.Ordinal);
        var linhas = new List<string[]>();
        string? linha;
        while ((linha = reader.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(linha)) continue;
            var c = linha.Split(';');
            // Fields used below are 0 code, 1 level, 2 parent code, 3 natureza, 4 grupo, 5 name, 6
            // nao_consumo and 7 tratamento. Shorter rows are skipped, and extra fields are
            // ignored.
            if (c.Length < 8) continue;   // os 8 campos da semente
            linhas.Add(c);
        }

        // Levels run 1, 2, 3, so a parent is already in porCodigo before its children. A level-2
        // row whose parent code matches a seeded level-1 row gets that row's id. An empty or
        // unknown parent code gives NULL. Rows with any other level are never inserted.
        foreach (string nivel in new[] { "1", "2", "3" })
        {
            foreach (var c in linhas.Where(x => x[1] == nivel))
            {
                using var ins = conn.CreateCommand();
                ins.CommandText = @"INSERT INTO categoria(nome,pai_id,natureza,ativa,criado_em,codigo,grupo,nao_consumo,tratamento,vigencia_inicio)
                VALUES($nome,$pai,$nat,1,$agora,$cod,$grupo,$nc,$trat,$vig);";
                ins.Parameters.AddWithValue("$nome", c[5]);
                ins.Parameters.AddWithValue(
                    "$pai",
                    (c[2].Length > 0 && porCodigo.TryGetValue(c[2], out long paiId)) ? paiId : DBNull.Value);
                ins.Parameters.AddWithValue("$nat", c[3]);
                ins.Parameters.AddWithValue("$agora", agora);
                ins.Parameters.AddWithValue("$cod", c[0]);
                ins.Parameters.AddWithValue("$grupo", c[4]);
                // Only the exact text '1' sets nao_consumo; any other value stores 0.
                ins.Parameters.AddWithValue("$nc", c[6] == "1" ? 1 : 0);
                ins.Parameters.AddWithValue("$trat", string.IsNullOrWhiteSpace(c[7]) ? DBNull.Value : c[7]);
                ins.Parameters.AddWithValue("$vig", Vigencia);
                ins.ExecuteNonQuery();

                using var last = conn.CreateCommand();
                last.CommandText = "SELECT last_insert_rowid();";
                // Stores the new id under its code for later levels; a repeated code overwrites
                // the earlier entry.
                porCodigo[c[0]] = (long)last.ExecuteScalar()!;
            }
        }
    }
}
