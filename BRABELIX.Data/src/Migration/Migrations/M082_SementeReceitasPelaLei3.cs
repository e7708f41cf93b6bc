using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// <b>82 · Receitas pela Lei — correção dos rótulos pela certidão literal (U133).</b>
///
/// "13º/férias" e "pensão recebida" são <b>aposentadas</b> (ativa=0 + vigencia_fim), não
/// removidas. <c>cashback</c> e <c>restituição IR</c> passam a <c>fora_da_base</c>. Nascem
/// "13º salário" e "férias" sob <c>V2-13-01</c> (Trabalho) e "pensão alimentícia recebida
/// (direito de família)" sob <c>V2-14-03</c> (Benefícios e previdência).
/// </summary>
public sealed class M082_SementeReceitasPelaLei3 : IMigration
{
    /// <summary>Último dia de vida da rubrica aposentada, inclusive (U141).</summary>
    public const string VigenciaFim = "2026-09-16";

    public int Version => 82;
    public string Name => "semente-receitas-pela-lei-3";

    /// <summary>
    /// (nome, natureza, tratamento, código) — a ASSINATURA EXATA da rubrica que se aposenta: o
    /// UPDATE só toca a linha ativa que casa em todos eles, para não tocar uma categoria do
    /// usuário com o mesmo nome.
    /// </summary>
    public static readonly (string Nome, string Natureza, string Tratamento, string Codigo)[] Aposentadas =
    {
        ("13º/férias", "receita", "tributavel_tabela", "V2-13-01-03"),
        ("pensão recebida", "receita", "exclusiva_fonte", "V2-14-03-01"),
    };

    /// <summary>
    /// (nome, natureza, tratamento ANTES, tratamento certo). O UPDATE exige o tratamento atual:
    /// linha que já tem outro tratamento não é tocada.
    /// </summary>
    public static readonly (string Nome, string Natureza, string De, string Para)[] Correcoes =
    {
        // Dinheiro que é DEVOLUÇÃO, não receita: fora da tabela progressiva.
        ("cashback", "receita", "exclusiva_fonte", "fora_da_base"),
        ("restituição IR", "receita", "exclusiva_fonte", "fora_da_base"),
    };

    /// <summary>
    /// Folhas sementeadas. (código, pai, natureza, grupo, nome, tratamento): 13º salário em
    /// V2-13-01-06, férias em V2-13-01-07 e a pensão alimentícia recebida em V2-14-03-03.
    /// </summary>
    public static readonly (string Codigo, string Pai, string Natureza, string Grupo,
        string Nome, string Tratamento)[] Inseridas =
    {
        ("V2-13-01-06", "V2-13-01", "receita", "Trabalho", "13º salário", "exclusiva_fonte"),
        ("V2-13-01-07", "V2-13-01", "receita", "Trabalho", "férias", "tributavel_tabela"),
        ("V2-14-03-03", "V2-14-03", "receita", "Benefícios e previdência",
            "pensão alimentícia recebida (direito de família)", "isento"),
    };

    /// <summary>
    /// Order is retire, then reclassify, then seed. A rerun changes nothing: retired rows no longer
    /// have ativa = 1, corrected rows no longer carry the old treatment, and seeded codes already
    /// exist.
    /// </summary>
    public void Up(SqliteConnection conn)
    {
        // Retired rows keep their codes, so V2-13-01-03 and V2-14-03-01 stay taken. The new leaves
        // use other codes and pass the existence check.
        foreach (var (nome, natureza, tratamento, codigo) in Aposentadas)
        {
            using var c = conn.CreateCommand();
            c.CommandText =
                "UPDATE categoria SET ativa = 0, vigencia_fim = @fim " +
                "WHERE nome = @nome AND natureza = @nat AND tratamento = @trat AND codigo = @codigo AND ativa = 1";
            c.Parameters.AddWithValue("@fim", VigenciaFim);
            c.Parameters.AddWithValue("@nome", nome);
            c.Parameters.AddWithValue("@nat", natureza);
            c.Parameters.AddWithValue("@trat", tratamento);
            c.Parameters.AddWithValue("@codigo", codigo);
            _ = c.ExecuteNonQuery();
        }

        // Matching on the current treatment leaves alone any cashback or IR refund row that
        // already has another treatment.
        foreach (var (nome, natureza, de, para) in Correcoes)
        {
            using var c = conn.CreateCommand();
            c.CommandText =
                "UPDATE categoria SET tratamento = @novo " +
                "WHERE nome = @nome AND natureza = @nat AND tratamento = @velho";
            c.Parameters.AddWithValue("@novo", para);
            c.Parameters.AddWithValue("@nome", nome);
            c.Parameters.AddWithValue("@nat", natureza);
            c.Parameters.AddWithValue("@velho", de);
            _ = c.ExecuteNonQuery();
        }

        foreach (var (codigo, pai, natureza, grupo, nome, tratamento) in Inseridas)
        {
            using (var cx = conn.CreateCommand())
            {
                cx.CommandText = "SELECT count(*) FROM categoria WHERE codigo = @codigo";
                cx.Parameters.AddWithValue("@codigo", codigo);
                // Existence is checked by code alone, whether the row is active or not.
                if ((long)cx.ExecuteScalar()! > 0)
                    continue;
            }

            long? paiId;
            using (var cp = conn.CreateCommand())
            {
                cp.CommandText = "SELECT id FROM categoria WHERE codigo = @pai LIMIT 1";
                cp.Parameters.AddWithValue("@pai", pai);
                var valor = cp.ExecuteScalar();
                // No parent row makes ExecuteScalar return null. Either null or DBNull skips the
                // leaf.
                paiId = valor is null or DBNull ? null : (long)valor;
            }

            // A missing parent skips only that leaf. The other leaves and the earlier updates
            // still apply.
            if (paiId is null)
                continue; // raiz ausente em instalação degradada: não é da semente plantar folha órfã

            using var c = conn.CreateCommand();
            c.CommandText =
                "INSERT INTO categoria(nome, pai_id, natureza, ativa, criado_em, codigo, grupo, " +
                "essencial, nao_consumo, vigencia_inicio, tratamento) VALUES(@nome, @pai, @nat, 1, @agora, @codigo, @grupo, 0, 0, @vig, @trat)";
            c.Parameters.AddWithValue("@nome", nome);
            c.Parameters.AddWithValue("@pai", paiId);
            c.Parameters.AddWithValue("@nat", natureza);
            c.Parameters.AddWithValue("@agora", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss"));
            c.Parameters.AddWithValue("@codigo", codigo);
            c.Parameters.AddWithValue("@grupo", grupo);
            // New leaves start on VigenciaFim, the same value written as the end of the retired
            // rows.
            c.Parameters.AddWithValue("@vig", VigenciaFim);
            c.Parameters.AddWithValue("@trat", tratamento);
            _ = c.ExecuteNonQuery();
        }
    }
}
