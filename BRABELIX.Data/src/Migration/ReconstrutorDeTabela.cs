using System.Text.RegularExpressions;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration;

/// <summary>
/// Reconstrói uma tabela com dados — o passo dentro de <c>IMigration.Up</c> que cria a tabela nova, copia
/// os dados, apaga a antiga e renomeia a nova, preservando índices e triggers.
/// </summary>
public static class ReconstrutorDeTabela
{
    /// <summary>
    /// Índices, triggers da própria tabela e triggers de OUTRAS tabelas que citam esta são capturados antes
    /// e recriados depois da troca. Falha se a troca deixar referências órfãs novas.
    /// </summary>
    public static void Reconstruir(
        SqliteConnection conn,
        string tabela,
        string ddlDaNova,
        string nomeProvisorio,
        IReadOnlyList<string> colunasPreservadas,
        IReadOnlyList<string>? expressoesDaCopia = null)
    {
        // Recusa rodar com as chaves estrangeiras ligadas: o RENAME reescreve as referências das
        // tabelas-filhas. A migração tem de declarar PrecisaFkDesligada.
        using (var s = conn.CreateCommand())
        {
            s.CommandText = "PRAGMA foreign_keys;";
            if (Convert.ToInt32(s.ExecuteScalar()) != 0)
            {
                throw new InvalidOperationException(
                    $"Reconstruir '{tabela}' com as chaves estrangeiras LIGADAS quebraria as FKs dos filhos (o RENAME as reescreve). "
                    + "A migração precisa declarar `PrecisaFkDesligada => true` — o runner desliga o pragma FORA da transação, que é o único lugar onde ele vale.");
            }
        }

        if (colunasPreservadas.Count == 0)
        {
            throw new ArgumentException("Reconstruir sem colunas preservadas apagaria a tabela.", nameof(colunasPreservadas));
        }

        // Expressões opcionais da cópia, uma por coluna preservada e na mesma ordem; sem elas, cada coluna
        // é copiada pelo próprio nome.
        if (expressoesDaCopia is not null && expressoesDaCopia.Count != colunasPreservadas.Count)
        {
            throw new ArgumentException(
                "Uma expressão por coluna preservada, na mesma ordem — senão a cópia move dado de uma coluna para outra em silêncio.",
                nameof(expressoesDaCopia));
        }

        var colunas = string.Join(", ", colunasPreservadas);
        // Example: columns [id, nome] with expressions [id, upper(nome)] copy as INSERT INTO prov
        // (id, nome) SELECT id, upper(nome) FROM tabela.
        var expressoes = string.Join(", ", expressoesDaCopia ?? colunasPreservadas);

        // Órfãs que já existiam antes não são desta reconstrução; guarda-se o estado de antes para acusar
        // só as novas.
        var orfaosDeAntes = OrfaosDaBase(conn);

        // Captura os índices e triggers da tabela de origem ANTES do DROP.
        var indices = new List<string>();
        using (var cmd = conn.CreateCommand())
        {
            // Os índices internos (de PRIMARY KEY / UNIQUE) têm `sql` NULL e ficam de fora.
            cmd.CommandText = "SELECT sql FROM sqlite_master WHERE tbl_name = $t AND sql IS NOT NULL AND type IN ('index','trigger');";
            // The captured CREATE text names the original table, so it is valid again once the new
            // table takes that name.
            cmd.Parameters.AddWithValue("$t", tabela);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // DROP TABLE removes these along with the table, so the captured SQL is the only
                // way back.
                indices.Add(rd.GetString(0));
            }
        }

        // Triggers de outras tabelas com o CORPO citando a tabela de origem: são removidos antes da troca e
        // recriados depois.
        var triggers = new List<(string nome, string sql)>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT name, sql FROM sqlite_master WHERE type='trigger' AND tbl_name <> $t AND sql IS NOT NULL;";
            cmd.Parameters.AddWithValue("$t", tabela);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var corpo = rd.GetString(1);
                // A word-boundary, case-insensitive match on the whole CREATE text. A name
                // mentioned only in a string or comment also matches, and that trigger is simply
                // dropped and recreated unchanged.
                if (Regex.IsMatch(corpo, "\\b" + Regex.Escape(tabela) + "\\b", RegexOptions.IgnoreCase))
                {
                    triggers.Add((rd.GetString(0), corpo));
                }
            }
        }

        foreach (var (nome, _) in triggers)
        {
            using var drop = conn.CreateCommand();
            // An embedded double quote is doubled so the name stays one quoted identifier.
            drop.CommandText = "DROP TRIGGER \"" + nome.Replace("\"", "\"\"") + "\";";
            drop.ExecuteNonQuery();
        }

        // No transaction is opened here. Every step runs in the caller's transaction, so the throw
        // below is undone only by the runner's rollback.
        var tx = conn.CreateCommand();
        try
        {
            tx.CommandText = ddlDaNova;
            tx.ExecuteNonQuery();

            using (var copia = conn.CreateCommand())
            {
                // The column list addresses the new table, while the expressions are evaluated
                // against the old one.
                copia.CommandText = $"INSERT INTO {nomeProvisorio} ({colunas}) SELECT {expressoes} FROM {tabela};";
                copia.ExecuteNonQuery();
            }

            using (var renome = conn.CreateCommand())
            {
                // The DROP comes before the RENAME so the new table can take the freed name.
                renome.CommandText = $"DROP TABLE {tabela}; ALTER TABLE {nomeProvisorio} RENAME TO {tabela};";
                renome.ExecuteNonQuery();
            }

            // Recreated after the RENAME so each ON clause resolves to the new table. An index on
            // a column the new DDL removed fails here and aborts the rebuild.
            foreach (var idx in indices)
            {
                using var c = conn.CreateCommand();
                c.CommandText = idx;
                c.ExecuteNonQuery();
            }

            // Recriados só APÓS o RENAME, quando a tabela já existe de novo com o nome original.
            foreach (var (_, corpo) in triggers)
            {
                using var c = conn.CreateCommand();
                c.CommandText = corpo;
                c.ExecuteNonQuery();
            }

            // Set difference: before {A}, after {A, B} → only B is reported.
            var novas = OrfaosDaBase(conn).Where(o => !orfaosDeAntes.Contains(o)).ToList();
            if (novas.Count > 0)
            {
                throw new InvalidOperationException(
                    $"A reconstrução de '{tabela}' deixaria {Plural.De(novas.Count, "referência órfã", "referências órfãs")} "
                    + "— a migração foi desfeita e o banco está como estava. "
                    + "Órfãs: " + string.Join(" · ", novas));
            }
        }
        finally
        {
            tx.Dispose();
        }
    }

    /// <summary>Referências órfãs de toda a base, segundo o <c>PRAGMA foreign_key_check</c>.</summary>
    private static HashSet<string> OrfaosDaBase(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // foreign_key_check runs even with foreign_keys OFF, which is the state during a rebuild.
        cmd.CommandText = "PRAGMA foreign_key_check;";
        using var rd = cmd.ExecuteReader();
        var set = new HashSet<string>(StringComparer.Ordinal);
        while (rd.Read())
        {
            // The columns are child table, rowid and parent table, e.g. "lancamento (rowid 7) →
            // conta".
            set.Add($"{rd.GetValue(0)} (rowid {rd.GetValue(1)}) → {rd.GetValue(2)}");
        }
        return set;
    }
}
