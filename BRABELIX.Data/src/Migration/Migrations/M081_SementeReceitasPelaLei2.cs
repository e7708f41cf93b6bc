using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// <b>81 · Receitas pela Lei — a afinação que faltou (U133).</b>
///
/// "venda de usados" deixa <c>exclusiva_fonte</c> e passa a <c>ganho_capital</c>, e nasce a
/// folha "honorários de PJ" sob <c>V2-13-02</c>, tributável pela tabela.
/// </summary>
public sealed class M081_SementeReceitasPelaLei2 : IMigration
{
    public int Version => 81;
    public string Name => "semente-receitas-pela-lei-2";

    /// <summary>
    /// (nome, natureza, tratamento atual, tratamento certo) — o UPDATE exige o tratamento
    /// <em>atual</em>: linha que já tem outro tratamento não é tocada.
    /// </summary>
    public static readonly (string Nome, string Natureza, string De, string Para)[] Correcoes =
    {
        ("venda de usados", "receita", "exclusiva_fonte", "ganho_capital"),
    };

    /// <summary>
    /// Folhas sementeadas. (código, pai, natureza, grupo, nome, tratamento) — a folha só entra
    /// se o código ainda não existe e o pai existe.
    /// </summary>
    public static readonly (string Codigo, string Pai, string Natureza, string Grupo,
        string Nome, string Tratamento)[] Inseridas =
    {
        ("V2-13-02-04", "V2-13-02", "receita", "Trabalho", "honorários de PJ", "tributavel_tabela"),
    };

    /// <summary>
    /// Reruns are harmless. The UPDATE matches only rows still holding the old treatment, and a
    /// leaf whose code already exists is skipped.
    /// </summary>
    public void Up(SqliteConnection conn)
    {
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

        // The parent is found by code and its id copied into pai_id. If parent codes repeat, LIMIT
        // 1 takes whichever row SQLite returns first.
        foreach (var (codigo, pai, natureza, grupo, nome, tratamento) in Inseridas)
        {
            using (var cx = conn.CreateCommand())
            {
                cx.CommandText = "SELECT count(*) FROM categoria WHERE codigo = @codigo";
                cx.Parameters.AddWithValue("@codigo", codigo);
                // SQLite returns count(*) as a 64-bit integer, so the cast to long holds.
                if ((long)cx.ExecuteScalar()! > 0)
                    continue;
            }

            long? paiId;
            using (var cp = conn.CreateCommand())
            {
                cp.CommandText = "SELECT id FROM categoria WHERE codigo = @pai LIMIT 1";
                cp.Parameters.AddWithValue("@pai", pai);
                var valor = cp.ExecuteScalar();
                // No matching parent row makes ExecuteScalar return null. Both that and DBNull
                // leave paiId null, and the leaf is skipped.
                paiId = valor is null or DBNull ? null : (long)valor;
            }

            if (paiId is null)
                continue; // raiz ausente em instalação degradada: não é da semente plantar folha órfã

            using var c = conn.CreateCommand();
            c.CommandText =
                "INSERT INTO categoria(nome, pai_id, natureza, ativa, criado_em, codigo, grupo, " +
                "essencial, nao_consumo, vigencia_inicio, tratamento) VALUES(@nome, @pai, @nat, 1, @agora, @codigo, @grupo, 0, 0, @vig, @trat)";
            c.Parameters.AddWithValue("@nome", nome);
            c.Parameters.AddWithValue("@pai", paiId);
            c.Parameters.AddWithValue("@nat", natureza);
            // The creation stamp is UTC to the second, with no offset written.
            c.Parameters.AddWithValue("@agora", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss"));
            c.Parameters.AddWithValue("@codigo", codigo);
            c.Parameters.AddWithValue("@grupo", grupo);
            c.Parameters.AddWithValue("@vig", "2026-09-15");
            c.Parameters.AddWithValue("@trat", tratamento);
            _ = c.ExecuteNonQuery();
        }
    }
}
