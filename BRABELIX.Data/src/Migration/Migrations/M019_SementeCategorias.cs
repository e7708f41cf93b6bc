using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// <b>M019 — Semente de categorias/subcategorias de despesa (referência IBGE POF),
/// embarcada com código, peso no IPCA e marca de não-consumo.</b>
///
/// ## O que esta migration faz
///
/// Acrescenta a <c>categoria</c> as colunas <c>codigo</c>, <c>grupo</c>, <c>peso_ipca</c>,
/// <c>essencial</c>, <c>nao_consumo</c>, <c>vigencia_inicio</c> e <c>vigencia_fim</c>, com
/// único PARCIAL em <c>codigo</c> (as categorias do usuário têm <c>codigo</c> NULL) e
/// triggers que só aceitam 0 ou 1 nas bandeiras. Depois semeia as categorias a partir do CSV
/// embarcado no assembly.
///
/// ## 🔑 NÃO-CONSUMO
///
/// <c>nao_consumo = 1</c> tira a despesa da base da inflação pessoal e da reserva. No CSV, a
/// natureza <c>nao_consumo</c> vira <c>despesa</c> com essa marca; o peso em branco vira NULL.
/// </summary>
public sealed class M019_SementeCategorias : IMigration
{
    public int Version => 19;
    public string Name => "semente-categorias-ibge-mais-nc";

    /// <summary>Recurso embarcado com a semente de categorias.</summary>
    public const string Recurso = "BRABELIX.Data.Semente.categorias_semente.csv";

    public void Up(SqliteConnection conn)
    {
        // ── Forward-only, idempotente por DESENHO ─────────────────────────────────────────────
        // Rodar N vezes produz o mesmo resultado que rodar uma — sem "add duplicated column name".
        // A estrutura só é criada se ainda não existe. O seed não duplica graças ao UNIQUE de codigo.
        bool jaEstrutural;
        using (var probe = conn.CreateCommand())
        {
            probe.CommandText = "SELECT COUNT(*) FROM pragma_table_info('categoria') WHERE name='codigo';";
            jaEstrutural = Convert.ToInt32(probe.ExecuteScalar()) > 0;
        }

        // SQLite's ADD COLUMN has no IF NOT EXISTS, so the codigo probe is what keeps a rerun from
        // failing on a duplicate column. The probe treats all seven columns as added together.
        if (!jaEstrutural)
        {
            using var ddl = conn.CreateCommand();
            ddl.CommandText = @"
-- 🔑 A CHAVE da semente. NULL = categoria do USUÁRIO, que nunca colide com a semeada.
ALTER TABLE categoria ADD COLUMN codigo    TEXT;
ALTER TABLE categoria ADD COLUMN grupo     TEXT;
-- §C.3: o seed vem em % e a coluna é FRAÇÃO. NULL para o ramo NC — nó fora da cesta não tem peso.
ALTER TABLE categoria ADD COLUMN peso_ipca TEXT;
ALTER TABLE categoria ADD COLUMN essencial INTEGER NOT NULL DEFAULT 0;
-- 🔴 O QUE PROTEGE O PESO: `1` = fora da base da inflação pessoal e da reserva.
ALTER TABLE categoria ADD COLUMN nao_consumo INTEGER NOT NULL DEFAULT 0;
-- ⚠️ VIGÊNCIA desde já: nó que o IBGE remover se DATA, não se apaga (a moeda morta outra vez).
ALTER TABLE categoria ADD COLUMN vigencia_inicio TEXT;
ALTER TABLE categoria ADD COLUMN vigencia_fim    TEXT;

-- 🔑 O único do CÓDIGO é PARCIAL: as categorias do usuário têm `codigo` NULL e não competem.
CREATE UNIQUE INDEX IF NOT EXISTS ux_categoria_codigo ON categoria (codigo) WHERE codigo IS NOT NULL;";
            ddl.ExecuteNonQuery();

            // ⚠️ Sem estas travas, `essencial='abc'` entraria numa coluna INTEGER do SQLite.
            using var gates = conn.CreateCommand();
            gates.CommandText = @"
CREATE TRIGGER IF NOT EXISTS tr_categoria_flags_0_1_insert
BEFORE INSERT ON categoria
FOR EACH ROW WHEN NEW.essencial NOT IN (0,1) OR NEW.nao_consumo NOT IN (0,1)
BEGIN SELECT RAISE(ABORT, 'essencial e nao_consumo sao bandeiras: so aceitam 0 ou 1'); END;

CREATE TRIGGER IF NOT EXISTS tr_categoria_flags_0_1_update
BEFORE UPDATE ON categoria
FOR EACH ROW WHEN NEW.essencial NOT IN (0,1) OR NEW.nao_consumo NOT IN (0,1)
BEGIN SELECT RAISE(ABORT, 'essencial e nao_consumo sao bandeiras: so aceitam 0 ou 1'); END;";
            gates.ExecuteNonQuery();
        }

        // Seeding runs on every call, including when the structure already existed.
        // ux_categoria_codigo turns repeated codes into ignored inserts.
        Semear(conn);
    }

    /// <summary>Lê o recurso e insere com INSERT OR IGNORE (UNIQUE codigo é a chave).</summary>
    private static void Semear(SqliteConnection conn)
    {
        using var stream = typeof(M019_SementeCategorias).Assembly.GetManifestResourceStream(Recurso)
            ?? throw new InvalidOperationException(
                $"A semente '{Recurso}' não está embarcada no assembly. Ela é gerada por " +
                "`tools/gera_semente_categorias.py` a partir do documento da A-16 — sem ela o BRABELIX nasceria " +
                "em branco, e nascer em branco é o defeito que esta migration existe para curar.");

        using var sr = new StreamReader(stream, System.Text.Encoding.UTF8);
        string agora = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");

        // The first line is dropped as the header. An empty resource reads null here and the loop
        // inserts nothing.
        sr.ReadLine(); // cabeçalho

        string? linha;
        while ((linha = sr.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(linha)) continue;
            // Separador ';'. Colunas: `codigo;natureza;grupo;nome;peso;essencial`
            var c = linha.Split(';');
            // Plain Split with no quoting: a ';' inside a name shifts the columns, a line with
            // fewer than six fields is skipped silently, and extra fields are ignored.
            if (c.Length < 6) continue;

            using var ins = conn.CreateCommand();
            ins.CommandText =
                "INSERT OR IGNORE INTO categoria(nome,pai_id,natureza,ativa,criado_em,codigo,grupo,peso_ipca,essencial,nao_consumo,vigencia_inicio) " +
                "VALUES($nome,NULL,$nat,1,$agora,$cod,$grupo,$peso,$ess,$nc,$vig);";
            ins.Parameters.AddWithValue("$nome", c[3]);
            // Example: 'X1;nao_consumo;G;Nome;;0' is stored as natureza 'despesa', nao_consumo 1,
            // peso_ipca NULL and essencial 0.
            bool naoConsumo = c[1] == "nao_consumo";
            ins.Parameters.AddWithValue("$nat", naoConsumo ? "despesa" : c[1]);
            ins.Parameters.AddWithValue("$nc", naoConsumo ? 1 : 0);
            ins.Parameters.AddWithValue("$agora", agora);
            ins.Parameters.AddWithValue("$cod", c[0]);
            ins.Parameters.AddWithValue("$grupo", c[2]);
            ins.Parameters.AddWithValue("$peso", string.IsNullOrWhiteSpace(c[4]) ? DBNull.Value : (object)c[4]);
            // Only the exact text '1' counts as essential; ' 1' or 'true' become 0.
            ins.Parameters.AddWithValue("$ess", c[5] == "1" ? 1 : 0);
            ins.Parameters.AddWithValue("$vig", "2026-07-30");
            ins.ExecuteNonQuery();
        }
    }
}
