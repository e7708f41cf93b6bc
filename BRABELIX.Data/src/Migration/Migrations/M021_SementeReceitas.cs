namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M021 — semeia as CATEGORIAS DE RECEITA, e prepara o terreno: a coluna que a semente precisava e não havia.
/// <para>A-25 §2.1 (a semeadura), U30.</para>
/// </summary>
public sealed class M021_SementeReceitas : IMigration
{
    public int Version => 21;
    public string Name => "semente-categorias-receita";

    public const string Recurso = "BRABELIX.Data.Semente.categorias_receita_semente.csv";

    /// <summary>
    /// A vigência da RAIZ da árvore, para TODAS as folhas.
    /// <para>⚠️ <b>DATA, não ano.</b> Como `vigencia_inicio` na especificação inteira.</para>
    /// </summary>
    public const string Vigencia = "2026-08-01";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        // ── 1. A coluna de TRATAMENTO (U30) ────────────────────────────────────
        bool ja;
        // SQLite has no ADD COLUMN IF NOT EXISTS, so the column is looked up first. A rerun on a
        // database that already has tratamento skips the ALTER instead of failing on a duplicate
        // column.
        using (var confere = conn.CreateCommand())
        {
            confere.CommandText = "SELECT COUNT(*) FROM pragma_table_info('categoria') WHERE name='tratamento';";
            ja = Convert.ToInt32(confere.ExecuteScalar()) > 0;
        }
        if (!ja)
        {
            using var alter = conn.CreateCommand();
            alter.CommandText = "ALTER TABLE categoria ADD COLUMN tratamento TEXT;";
            alter.ExecuteNonQuery();
        }

        Semear(conn);
    }

    // ── A semente ─────────────────────────────────────────────────────────
    /// <summary>
    /// Cada categoria da semente (`BRABELIX.Data.Semente.categorias_receita_semente.csv`, embarcado —
    /// gerado por `tools/gera_semente_receitas.py` a partir das 12 categorias com <c>Type=Income</c> do
    /// QUICKEN) vira linha da árvore.
    /// </summary>
    private static void Semear(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        // The name must match the embedded resource's manifest name exactly. A missing resource
        // throws, so the migration fails instead of finishing with no income categories.
        using var stream = typeof(M021_SementeReceitas).Assembly.GetManifestResourceStream(Recurso)
            ?? throw new InvalidOperationException(
                $"A semente '{Recurso}' não está embarcada no assembly. Ela é gerada por "
                + "`tools/gera_semente_receitas.py` a partir das 12 categorias `Type=Income` do "
                + "`docs/CategoriasQuicken.csv` — sem ela o BRABELIX volta a saber só o que o usuário GASTA.");
        using var sr = new StreamReader(stream, System.Text.Encoding.UTF8);
        // Taken once, so every seeded row shares one criado_em: UTC, to the second, with no offset
        // suffix.
        var agora = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");
        sr.ReadLine();
        string? linha;
        while ((linha = sr.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(linha)) continue;
            var partes = linha.Split(';');
            // Lines are split on bare semicolons with no quoting. A line with fewer than six
            // fields is skipped without notice, and field 1 is never read.
            if (partes.Length < 6) continue;

            using var ins = conn.CreateCommand();
            // OR IGNORE drops a row that breaks a uniqueness, NOT NULL or CHECK constraint without
            // raising.
            ins.CommandText =
                "INSERT OR IGNORE INTO categoria"
                + "(nome,pai_id,natureza,ativa,criado_em,codigo,grupo,essencial,nao_consumo,tratamento,"
                + "vigencia_inicio) "
                + "VALUES($nome,NULL,'receita',1,$agora,$cod,$grupo,0,$nc,$trat,$vig);";
            ins.Parameters.AddWithValue("$nome", partes[3]);
            ins.Parameters.AddWithValue("$cod", partes[0]);
            ins.Parameters.AddWithValue("$grupo", partes[2]);
            ins.Parameters.AddWithValue("$trat", partes[4]);
            // Only the exact text "1" marks não consumo; anything else, including " 1", stores 0.
            ins.Parameters.AddWithValue("$nc", partes[5] == "1" ? 1 : 0);
            ins.Parameters.AddWithValue("$agora", agora);
            ins.Parameters.AddWithValue("$vig", Vigencia);
            ins.ExecuteNonQuery();
        }
    }
}
