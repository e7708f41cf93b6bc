using System.Globalization;
using System.Reflection;
using System.Text;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// <b>M090 — Instituições (U274, C-370)</b>
///
/// A tabela <c>instituicao</c> guarda os participantes do STR do BACEN (ISPB, número COMPE,
/// nome curto e nome), semeada de um CSV embarcado no assembly. A conta ganha
/// <c>instituicao_id</c> com <c>ON DELETE SET NULL</c>: apagar uma instituição não pode
/// arrastar conta embora. A coluna <c>instituicao</c> fica, por compatibilidade; as contas que
/// já tinham o texto são ligadas pelo número ou pelo nome.
/// </summary>
public sealed class M090_Instituicoes : IMigration
{
    /// <summary>O arquivo semente, embarcado em <c>BRABELIX.Data.Semente</c>.</summary>
    public const string Recurso = "BRABELIX.Data.Semente.instituicoes_semente.csv";

    /// <summary>Data da extração da semente, gravada na origem de cada instituição.</summary>
    public const string ExtracaoIso = "2026-09-29";

    public int Version => 90;
    public string Name => "instituicoes-ispb-bacen";

    /// <summary>
    /// The steps are ordered. The table must exist before the column references it, and seeding
    /// precedes Backfill, which matches accounts against the seeded rows.
    /// </summary>
    public void Up(SqliteConnection conn)
    {
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """

                                CREATE TABLE IF NOT EXISTS instituicao (
                                    id          INTEGER PRIMARY KEY AUTOINCREMENT,
                                    ispb        TEXT NOT NULL UNIQUE,
                                    codigo      TEXT,                       -- o número-código (COMPE), quando há
                                    nome_curto  TEXT NOT NULL,
                                    nome        TEXT NOT NULL,
                                    compe       INTEGER NOT NULL DEFAULT 0,
                                    pais        TEXT NOT NULL DEFAULT 'BR',
                                    origem      TEXT NOT NULL,              -- 'bacen-str' + a data da extração
                                    inicio_operacao TEXT,
                                    criado_em   TEXT NOT NULL
                                );
                                CREATE INDEX IF NOT EXISTS ix_instituicao_nome_curto ON instituicao(nome_curto);
                                CREATE INDEX IF NOT EXISTS ix_instituicao_codigo ON instituicao(codigo);
                """;
            _ = cmd.ExecuteNonQuery();
        }

        // SQLite's ADD COLUMN has no IF NOT EXISTS, so the column is checked first to let a rerun
        // pass. SQLite accepts a REFERENCES column added this way only because its default is
        // NULL.
        if (!ColunaExiste(conn, "conta", "instituicao_id"))
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText =
                    "ALTER TABLE conta ADD COLUMN instituicao_id INTEGER NULL REFERENCES instituicao(id) ON DELETE SET NULL;";
                _ = cmd.ExecuteNonQuery();
            }

        Semear(conn);
        Backfill(conn);
    }

    private static bool ColunaExiste(SqliteConnection conn, string tabela, string coluna)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM pragma_table_info(@tabela)";
        cmd.Parameters.AddWithValue("@tabela", tabela);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            if (string.Equals(r.GetString(1), coluna, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    private static void Semear(SqliteConnection conn)
    {
        using var stream = typeof(M090_Instituicoes).Assembly.GetManifestResourceStream(Recurso)
                           ?? throw new InvalidOperationException(
                               $"A semente '{Recurso}' não está embarcada no assembly — é a cópia de docs/referencia/bacen/ParticipantesSTR.csv.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // One timestamp serves the whole seed, so every row of this run shares criado_em.
        var agora = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");

        _ = reader.ReadLine(); // cabeçalho
        string? linha;
        while ((linha = reader.ReadLine()) is not null)
        {
            if (string.IsNullOrWhiteSpace(linha)) continue;
            var p = Csv(linha);
            // ISPB + número + nome curto + nome: sem o ISPB não há chave e o registro não entra.
            if (p.Count < 7 || p[0].Length != 8) continue;

            // Fields read: 0 ISPB, 1 short name, 2 COMPE code, 3 'Sim' for a COMPE member, 5 full
            // name, 6 start date as dd/MM/yyyy.
            using var cmd = conn.CreateCommand();
            // An ISPB already present is ignored, so a rerun neither duplicates nor overwrites
            // rows.
            cmd.CommandText = """
                              INSERT OR IGNORE INTO instituicao(ispb,codigo,nome_curto,nome,compe,pais,origem,inicio_operacao,criado_em)
                              VALUES(@ispb,@codigo,@curto,@nome,@compe,'BR',@origem,@inicio,@agora)
                              """;
            cmd.Parameters.AddWithValue("@ispb", p[0].Trim());
            cmd.Parameters.AddWithValue("@codigo", string.IsNullOrWhiteSpace(p[2]) ? DBNull.Value : p[2].Trim());
            cmd.Parameters.AddWithValue("@curto", p[1].Trim());
            cmd.Parameters.AddWithValue("@nome", p[5].Trim());
            cmd.Parameters.AddWithValue("@compe", string.Equals(p[3].Trim(), "Sim", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
            cmd.Parameters.AddWithValue("@origem", "bacen-str " + ExtracaoIso);
            // A start date that does not parse as dd/MM/yyyy is stored as NULL.
            cmd.Parameters.AddWithValue("@inicio", (object?)DataIso(p[6]) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@agora", agora);
            _ = cmd.ExecuteNonQuery();
        }
    }

    /// <summary>O que já tinha nome escrito na coluna <c>instituicao</c>. Procura pelo número
    /// quando o texto é o número (<c>'623'</c>), pelo nome curto e pelo nome — ou fica sem
    /// ligação.</summary>
    private static void Backfill(SqliteConnection conn)
    {
        // Pelo NÚMERO e pelos nomes: o nome curto do BACEN não é o nome comercial (o Itaú é
        // "ITAU UNIBANCO"; "ITAÚ" nem aparece na lista), e a tela escreve o nome comercial.
        var nomes = new Dictionary<string, long>(StringComparer.Ordinal);
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT id, codigo, nome_curto, nome FROM instituicao";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var id = r.GetInt64(0);
                // Codes are keyed with '#' and leading zeros dropped, so '001' becomes '#1' and an
                // account holding '1' or '001' finds it. A number never collides with a normalized
                // name.
                if (!r.IsDBNull(1)) nomes.TryAdd("#" + r.GetString(1).Trim().TrimStart('0'), id);
                // TryAdd keeps the first institution read for a key, so a later one with the same
                // name is never linked by that name.
                nomes.TryAdd(Normalizar(r.GetString(2)), id);
                nomes.TryAdd(Normalizar(r.GetString(3)), id);
            }
        }

        var contas = new List<(long Id, string Texto)>();
        using (var cmd = conn.CreateCommand())
        {
            // Only accounts not yet linked are read, so a rerun leaves existing links alone.
            cmd.CommandText = "SELECT id, instituicao FROM conta WHERE instituicao IS NOT NULL AND instituicao <> '' AND instituicao_id IS NULL";
            using var r = cmd.ExecuteReader();
            while (r.Read()) contas.Add((r.GetInt64(0), r.GetString(1)));
        }

        foreach (var (id, texto) in contas)
        {
            // Digits-only text is looked up as a code and anything else as a name. No match leaves
            // instituicao_id NULL.
            var chave = texto.Trim().All(char.IsDigit) ? "#" + texto.Trim().TrimStart('0') : Normalizar(texto);
            if (!nomes.TryGetValue(chave, out var instId)) continue;
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE conta SET instituicao_id=@inst WHERE id=@id";
            cmd.Parameters.AddWithValue("@inst", instId);
            cmd.Parameters.AddWithValue("@id", id);
            _ = cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Sem acento e sem ruído: <c>"Itaú"</c> e <c>" AGIBANK "</c> casam com a semente.</summary>
    public static string Normalizar(string s)
    {
        var d = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (var c in d)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToUpperInvariant(c));
        // Example: ' Crédito  Único ' decomposes, loses its accent marks, goes uppercase and
        // collapses to 'CREDITO UNICO'. Only the space character is split on.
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    private static string? DataIso(string br)
    {
        // Text shaped 'dd/MM/yyyy' becomes 'yyyy-MM-dd'. Blank text or any other shape gives null.
        return DateTime.TryParseExact(br.Trim(), "dd/MM/yyyy", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d)
            ? d.ToString("yyyy-MM-dd")
            : null;
    }

    private static List<string> Csv(string linha)
    {
        var l = new List<string>();
        var sb = new StringBuilder();
        var aspas = false;
        for (var i = 0; i < linha.Length; i++)
        {
            var c = linha[i];
            if (c == '"')
            {
                // A doubled quote inside a quoted field is one literal quote. Other quotes only
                // toggle quoting and are dropped. Example: a,"b,c","d""e" gives a | b,c | d"e.
                if (aspas && i + 1 < linha.Length && linha[i + 1] == '"')
                {
                    sb.Append('"');
                    i++;
                }
                else aspas = !aspas;
            }
            else if (c == ',' && !aspas)
            {
                l.Add(sb.ToString());
                sb.Clear();
            }
            else sb.Append(c);
        }

        // The last field is added after the loop, so n unquoted commas give n + 1 fields.
        l.Add(sb.ToString());
        return l;
    }
}
